using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client
{
    // Le compte : ce qu'on est (Invité ou identité liée), lier une identité qu'on n'a pas
    // encore, changer d'identité — ce qui peut faire basculer sur un compte existant — et
    // repartir d'une partie neuve. C'est ICI qu'on demande la confirmation : le client ne
    // présume pas (jamais de fusion silencieuse), il montre et il attend.
    public sealed class AccountScreen : MonoBehaviour
    {
        private GameApp _app;
        private RectTransform _root;
        private bool _busy;
        // Compte les vues dessinées : un rechargement ne redessine que la vue qu'il a trouvée.
        private int _views;

        public static AccountScreen Create(Transform parent, GameApp app)
        {
            var root = Ui.Fill(Ui.Node(parent, "MonCompte"));
            var screen = root.gameObject.AddComponent<AccountScreen>();
            screen._app = app;
            screen._root = root;
            screen.gameObject.SetActive(false);
            return screen;
        }

        // Au démarrage : zéro clic. Un Invité dont ce téléphone ne relit jamais le compte
        // l'unit sans lui demander lequel — le cas du conflit n'est traité qu'à la main.
        public static async Task Boot()
        {
            // Auth must be initialised before Auth.User is read. Otherwise the user would be null,
            // and Boot would treat a signed-in player as offline.
            await Auth.Init();
            var user = Auth.User;
            if (user == null) return; // Hors jeu (pas de Supabase ici) : mode hors-ligne légitime.
            // The key holds the id of the last account already unified on this device. A different
            // id, such as after a new sign-in or an empty key, runs the claim again.
            if (PlayerPrefs.GetString("mibera.claimed", "") == user.Id) return; // déjà unifié
            try
            {
                // This passes the device profile id and no previous session. The server merges
                // this device's progress into the signed-in account.
                var claim = await Api.Claim(Api.ProfileId, null);
                // A conflict is never settled here. It is parked in static fields, with the device
                // id and no token, until ShowPendingConflict displays it. The key stays unset, so
                // a later Boot asks again.
                if (claim.result == "Conflict") { _pending = claim; _pendingDevice = Api.ProfileId; _pendingToken = null; return; }
                // Recorded only after a claim that did not conflict. This is what stops Boot from
                // claiming again on the next start.
                PlayerPrefs.SetString("mibera.claimed", user.Id);
                PlayerPrefs.Save();
            }
            catch (Exception) { } // hors-ligne : le jeu tient, on retentera, le lien du profil ne change pas
        }

        // Le conflit « ordinateur vierge » se montre depuis l'étiquette compte. Mais Boot peut
        // aboutir APRÈS l'affichage de l'étiquette : on lit l'intention de Boot en différé.
        public void ShowPendingConflict()
        {
            // Nothing is parked, either because Boot found no conflict or because it has not
            // finished yet.
            if (_pending == null) return;
            var pending = _pending;
            // The field is cleared before showing, so the same conflict is offered once per
            // parking and not again on the next call.
            _pending = null;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            Conflict(pending, _pendingDevice, _pendingToken);
        }
        private static ClaimDto _pending;
        private static string _pendingDevice;
        private static string _pendingToken;

        public void Show()
        {
            if (!Auth.HasSession) { _app.Toast.Show(Loc.T("account.offline"), 2.6f); return; }
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Main draws straight away from the cached user, so the screen is not empty while the
            // reload is in flight.
            Main();                 // d'abord : Auth.User est souvent encore l'état en cache
            // Not awaited. Refresh redraws by itself when the reload ends.
            Refresh();              // puis la vraie liste des identités fait foi
        }

        // Relit l'utilisateur : un moyen lié sur un autre appareil entretemps ne se montrerait
        // pas, donc il resservirait à lier sur un compte qui l'a déjà — refus serveur, tracas.
        private async Task Refresh()
        {
            int view = _views;
            // A failed reload keeps the view already drawn from the cache and shows no error.
            try { await Auth.ReloadUser(); }
            catch (Exception) { return; }
            // The screen is redrawn only if still open and no action is running. Redrawing during
            // an action would clear the box whose result is still awaited.
            if (gameObject.activeSelf && !_busy && view == _views) Main();
        }

        public void Hide() { gameObject.SetActive(false); }

        // -- vues -------------------------------------------------------------

        private RectTransform Box(string title, float height)
        {
            // Only one view exists at a time. Every view starts by wiping the previous one.
            Ui.Clear(_root);
            _views++;
            var dim = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.75f));
            Ui.Fill(dim.rectTransform);
            // The veil catches clicks, so nothing behind the box can be pressed while it is open.
            dim.raycastTarget = true;

            var box = Ui.Panel(_root, "Boite", Ui.Plum).rectTransform;
            Ui.At(box, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(820f, height));
            var t = Ui.Label(box, title, 40, Ui.Gold);
            Ui.At(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(740f, 56f));
            Ui.Fit(t, 20);

            // The close button calls Hide directly, outside the _busy gate.
            var close = Ui.Button(box, "", Look.Ghost, Hide, 20);
            Ui.At(close.Rect, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -14f), new Vector2(56f, 56f));
            Ui.At(Ui.Icon(close.Rect, "close", 28f).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(28f, 28f));
            return box;
        }

        private static Text Line(RectTransform box, string text, int size, Color color, float y, float h)
        {
            var t = Ui.Label(box, text, size, color);
            Ui.At(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(740f, h));
            Ui.Fit(t, 12);
            return t;
        }

        /// <summary>
        /// Every button of the screen goes through this gate. Only one action runs at a time, and a
        /// second press while one is running is ignored.
        /// </summary>
        private Ui.UiButton Action(RectTransform box, string label, Look look, float y, Func<Task> act)
        {
            var b = Ui.Button(box, label, look, async () =>
            {
                if (_busy) return;
                _busy = true;
                try { await act(); }
                catch (Exception exn)
                {
                    Debug.LogWarning("[Mibera] Compte : " + exn.Message);
                    _app.Toast.Show(Loc.T("account.error"), 2.6f);
                }
                finally { _busy = false; }
            }, 26);
            Ui.At(b.Rect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(560f, 64f));
            return b;
        }

        private void Main()
        {
            var u = Auth.User;
            if (u == null) { Hide(); return; }
            var box = Box(Loc.T("account.title"), 760f);

            float y = -96f;
            if (u.Anonymous)
            {
                Line(box, Loc.T("account.guest"), 30, Ui.Cream, y, 40f);
                Line(box, Loc.T("account.guestHint"), 21, Ui.Muted, y - 46f, 90f);
                y -= 150f;
            }
            else
            {
                // The e-mail is shown first. Without one, the linked providers are listed, with
                // "email" and "anonymous" left out and "google" and "apple" given display names.
                var detail = u.Email ?? string.Join(", ", u.Providers.Where(p => p != "email" && p != "anonymous")
                    .Select(p => p == "google" ? "Google" : p == "apple" ? "Apple" : p));
                Line(box, Loc.T("account.signedIn", "who", detail), 28, Ui.Cream, y, 50f);
                y -= 76f;
            }

            var bound = u.Providers;
            // A link button is offered only for a provider not yet on the account. This is why
            // Refresh matters.
            if (!bound.Contains("google"))
            {
                Action(box, Loc.T("account.google"), Look.Blue, y, () => Provider("google"));
                y -= 76f;
            }
            if (!bound.Contains("apple"))
            {
                Action(box, Loc.T("account.apple"), Look.Plum, y, () => Provider("apple"));
                y -= 76f;
            }
            if (u.Email == null)
            {
                Action(box, Loc.T("account.email"), Look.Blue, y, () => { Email(); return Task.CompletedTask; });
                y -= 76f;
            }
            // Sign-out is offered only to a non-guest account.
            if (!u.Anonymous)
            {
                Action(box, Loc.T("account.signOut"), Look.Plum, y,
                    () => { Confirm(Loc.T("account.signOut"), Loc.T("account.signOutConfirm"), Loc.T("account.signOut"), Auth.SignOut); return Task.CompletedTask; });
                y -= 76f;
            }
            Action(box, Loc.T("account.delete"), Look.Red, y,
                () => { Confirm(Loc.T("account.delete"), Loc.T("account.deleteConfirm"), Loc.T("account.deleteYes"), async () => { await Api.DeleteProfile(); await Auth.DeleteAccount(); }); return Task.CompletedTask; });

            // The box height follows the buttons drawn. For example, a guest with nothing linked
            // ends at y = -96 - 150 - 3 × 76 = -474, giving a height of 474 + 110 = 584.
            box.sizeDelta = new Vector2(820f, -y + 110f);
            Ui.Refont(_root);
        }

        // -- fournisseurs externes --------------------------------------------

        private async Task Provider(string provider)
        {
            var box = Box(Loc.T(provider == "google" ? "account.google" : "account.apple"), 360f);
            Line(box, Loc.T("account.browserWait"), 24, Ui.Cream, -110f, 120f);
            Ui.Refont(_root);

            // Auth.OAuth returns the session in force before the exchange. That session is what
            // lets the server find the guest being replaced.
            var token = await Auth.OAuth(provider, false);
            await AfterSignIn(token);
        }

        // Après une identité (re)créée : unifier avec la partie en cours. `previousToken` est
        // la session d'avant l'échange — sans elle, ProfileId serait résolu sur l'Invité déjà
        // remplacé localement et perdrait l'identifiant du seul appareil qui l'a encore.
        private async Task AfterSignIn(string previousToken)
        {
            // With no previous session there is nothing to unify, so the claim is skipped and the
            // link is reported as done.
            if (previousToken != null)
            {
                var claim = await Api.Claim(null, previousToken);
                // The screen comes back if it was closed while the browser was open: only this
                // choice keeps the guest session of before.
                if (claim.result == "Conflict") { gameObject.SetActive(true); transform.SetAsLastSibling(); Conflict(claim, null, previousToken); return; }
            }
            var now = Auth.User;
            if (now != null) { PlayerPrefs.SetString("mibera.claimed", now.Id); PlayerPrefs.Save(); } // le serveur a unifié : rien à retenter
            _app.Toast.Show(Loc.T("account.linked"), 2.6f);
            Hide();
            _app.ShowLobby();
        }

        // -- e-mail -----------------------------------------------------------

        private void Email()
        {
            var box = Box(Loc.T("account.email"), 420f);
            var field = Field(box, Loc.T("account.emailPrompt"), -120f);
            Action(box, Loc.T("account.sendCode"), Look.Yellow, -220f,
                async () =>
                {
                    var email = field.text.Trim();
                    if (email.IndexOf('@') < 1 || email.LastIndexOf('.') < email.IndexOf('@'))
                    { _app.Toast.Show(Loc.T("account.emailPrompt"), 2.6f); return; }
                    // The returned mode must be handed back unchanged when the code is verified.
                    var mode = await Auth.SendEmailCode(email);
                    Code(email, mode);
                });
            Ui.Refont(_root);
            field.ActivateInputField();
        }

        private void Code(string email, string mode)
        {
            var box = Box(Loc.T("account.email"), 480f);
            Line(box, Loc.T("account.codeSent"), 21, Ui.Muted, -96f, 60f);
            var field = Field(box, Loc.T("account.codePrompt", "email", email), -180f);
            // These settings override those set by Field: digits only, at most 10 characters
            // instead of 120.
            field.contentType = InputField.ContentType.IntegerNumber;
            field.characterLimit = 10;
            Action(box, Loc.T("account.verify"), Look.Yellow, -280f,
                async () =>
                {
                    string token;
                    try { token = await Auth.VerifyEmailCode(email, field.text, mode); }
                    catch (Auth.AuthException)
                    { _app.Toast.Show(Loc.T("account.badCode"), 2.6f); return; }
                    await AfterSignIn(token);
                });
            Ui.Refont(_root);
            field.ActivateInputField();
        }

        private static InputField Field(RectTransform box, string placeholder, float y)
        {
            var frame = Ui.Panel(box, "Champ", new Color(0.06f, 0.03f, 0.1f, 0.95f), false);
            Ui.At(frame.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(640f, 60f));
            var text = Ui.Label(frame.transform, "", 26, Ui.Cream, TextAnchor.MiddleLeft, false);
            Ui.Fill(text.rectTransform, 14f);
            var hint = Ui.Label(frame.transform, placeholder, 22, Ui.Muted, TextAnchor.MiddleLeft, false);
            Ui.Fill(hint.rectTransform, 14f);
            Ui.Fit(hint, 12);
            var field = frame.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = hint;
            field.characterLimit = 120;
            return field;
        }

        // -- confirmations ----------------------------------------------------

        private void Confirm(string title, string text, string yes, Func<Task> act)
        {
            var box = Box(title, 440f);
            Line(box, text, 22, Ui.Cream, -100f, 170f);
            Action(box, yes, Look.Red, -300f, async () =>
            {
                await act();
                // Le profil du Joueur a changé (neuf, ou rattaché à un autre compte) : la
                // partie en cours n'est plus la sienne.
                var u = Auth.User;
                // After sign-out the user may be null, so the key is set to "". Boot then claims
                // again on the next start, once there is a session.
                PlayerPrefs.SetString("mibera.claimed", u != null ? u.Id ?? "" : ""); // ce compte : plus rien à retenter
                PlayerPrefs.Save();
                Hide();
                _app.ShowLobby();
            });
            Ui.Refont(_root);
        }

        // -- conflit (le seul cas à trancher à la main) ------------------------

        private static string Summary(ProfileSummaryDto s)
        {
            return Loc.T("account.summary", "league", Loc.T("league." + s.league), "points", s.points, "games", s.games, "heroes", s.heroes);
        }

        // `deviceId` et `previousToken` gardent le point de départ du conflit : l'appareil
        // depuis l'étiquette compte, la session d'avant depuis la connexion.
        private void Conflict(ClaimDto c, string deviceId, string previousToken)
        {
            var box = Box(Loc.T("account.conflictTitle"), 620f);
            Line(box, Loc.T("account.conflictText"), 22, Ui.Cream, -96f, 70f);
            // Each choice sends the same claim as the one that conflicted, plus which profile to
            // keep: "account" or "other".
            void Option(string title, ProfileSummaryDto s, string keep, float y)
            {
                Line(box, title + " — " + s.name, 26, Ui.Gold, y, 40f);
                Line(box, Summary(s), 21, Ui.Muted, y - 40f, 34f);
                Action(box, Loc.T(keep == "account" ? "account.keepAccount" : "account.keepOther"),
                    keep == "account" ? Look.Blue : Look.Yellow, y - 84f,
                    async () =>
                    {
                        // The answer is not read. What follows assumes the server has settled the
                        // conflict.
                        await Api.Claim(deviceId, previousToken, keep);
                        var u = Auth.User;
                        if (u != null) { PlayerPrefs.SetString("mibera.claimed", u.Id); PlayerPrefs.Save(); }
                        Hide();
                        _app.ShowLobby();
                    });
            }
            Option(Loc.T("account.title"), c.account, "account", -190f);
            // The label tells the player where the other profile came from: this device if Boot
            // parked the conflict, the guest session if it came from a sign-in.
            Option(Loc.T(deviceId != null ? "account.thisDevice" : "account.guest"), c.other, "other", -380f);
            Ui.Refont(_root);
        }

        private void Update()
        {
            // Échap ferme la boîte — sauf pendant une action en cours : la réponse doit encore
            // décider de la suite, c'est le même vide que `_busy` protège déjà.
            if (Input.GetKeyDown(KeyCode.Escape) && !_busy) Hide();
        }
    }
}
