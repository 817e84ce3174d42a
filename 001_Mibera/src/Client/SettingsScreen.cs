/*
 * Builds and runs the settings overlay: language, graphics quality, window mode, sound and music
 * volume, the tutorial and coach, the multiplayer server address, privacy, and profile deletion or
 * account access. Create attaches the component to an inactive full-size node, and Show activates
 * it and calls Render. Render clears the root and rebuilds the whole panel, and each button
 * handler calls Render again so the highlighted choice and the values shown match the new state.
 * ApplySaved is static and separate; it restores the quality and window mode saved in PlayerPrefs,
 * and command-line arguments take precedence over them. ConfirmDelete swaps the panel for a
 * confirmation dialog, which goes back to the panel through Render.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client {
    /// Réglages accessibles depuis le lobby : langue, qualité graphique.
    public sealed class SettingsScreen : MonoBehaviour {
        /// <summary>
        /// Indexed by position in Loc.Codes, so this array must list the languages in that order
        /// and hold at least as many entries; a shorter array throws in Render's loop.
        /// </summary>
        static readonly string[] LangNames = { "Français", "English", "Deutsch", "Español", "Italiano", "中文", "日本語", "Português" };

        GameApp _app;
        RectTransform _root;
        public Action OnClosed;

        /// <summary>
        /// Returns the component on an inactive node so nothing is drawn until Show; _app and _root
        /// must be set here because Render and the button handlers rely on them.
        /// </summary>
        public static SettingsScreen Create(Transform parent, GameApp app) {
            var go = Ui.Node(parent, "Reglages");
            var rt = Ui.Fill(go, 0);
            var s = go.gameObject.AddComponent<SettingsScreen>();
            s._app = app;
            s._root = rt;
            go.gameObject.SetActive(false);
            return s;
        }

        /// Choix mémorisé (bouton qualité sur le menu) — seulement si aucun
        /// argument -quality n'est passé au lancement.
        public static void ApplySaved() {
            // -1 is the "nothing saved" sentinel, so only tiers stored by a quality button (values
            // 0 and up) are reapplied.
            int saved = PlayerPrefs.GetInt("mibera.quality", -1);
            if (saved >= 0 && GameApp.Arg("-quality") == null)
                Quality.Apply((Quality.Tier)saved);
            // Mode d'affichage (PC) : restauré seulement sans -screen-fullscreen.
            if (PlayerPrefs.HasKey("mibera.fullscreen") && GameApp.Arg("-screen-fullscreen") == null)
                Screen.fullScreenMode = PlayerPrefs.GetInt("mibera.fullscreen") == 1
                    ? FullScreenMode.FullScreenWindow
                    : FullScreenMode.Windowed;
        }

        /// <summary>
        /// Moving to last sibling draws the overlay above the other children of the same parent
        /// before its content is built.
        /// </summary>
        public void Show() { gameObject.SetActive(true); transform.SetAsLastSibling(); Render(); }
        /// <summary>
        /// Unlike the tutorial, account and delete paths, which only deactivate the object, this
        /// also notifies the OnClosed listener.
        /// </summary>
        public void Hide() { gameObject.SetActive(false); OnClosed?.Invoke(); }

        /// <summary>
        /// Every call destroys and recreates all children of _root. Sections are stacked from y =
        /// -110 downward: quality at -280, display at -410, sound at -540, tutorial at -670, server
        /// at -820, and the footer row at -986, inside a 1064-high box.
        /// </summary>
        void Render() {
            Ui.Clear(_root);
            var scrim = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.70f));
            Ui.Fill(scrim.rectTransform);
            // The semi-opaque scrim covers the screen and takes raycasts, so clicks cannot reach
            // the UI behind the overlay.
            scrim.raycastTarget = true;

            var box = Ui.Panel(_root, "Boite", Ui.Plum).rectTransform;
            Ui.At(box, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1080, 1064));

            Ui.At(Ui.Label(box, Loc.T("ui.settings"), 44, Ui.Gold).rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -20), new Vector2(900, 60));
            var x = Ui.Button(box, "", Look.Ghost, Hide, 20);
            Ui.At(x.Rect, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-14, -14), new Vector2(60, 60));
            Ui.At(Ui.Icon(x.Rect, "close", 34).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34, 34));

            // Langue.
            float y = -110;
            Section(box, "globe", Loc.T("ui.language"), y);
            var langs = Ui.Node(box, "Langues");
            Ui.At(langs, new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, y - 52), new Vector2(960, 92));
            var grid = langs.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(230, 40); grid.spacing = new Vector2(10, 10);
            // Four fixed columns of 230×40 cells, so eight languages fill two rows inside the
            // 92-high area.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 4;

            for (int i = 0; i < Loc.Codes.Length; i++) {
                string code = Loc.Codes[i];
                var b = Ui.Button(langs, LangNames[i], code == Loc.Code ? Look.Yellow : Look.Plum, () => {
                    // Switches the language, then rebuilds so every Loc.T label is fetched again
                    // in the new language.
                    Loc.Init(code);
                    Render();
                }, 22);
                // Les noms de langue sont fixes (rendus dans leur propre alphabet).
                b.Text.font = Resources.Load<Font>(code == "ja" ? "Fonts/NotoSansJP" : code == "zh" ? "Fonts/NotoSansSC" : "Fonts/Nunito-ExtraBold");
                b.Text.fontStyle = Loc.Style(b.Text.font);
                b.Text.GetComponent<FontRole>().Fixed = true;
            }

            // Qualité.
            y -= 170;
            Section(box, "star", Loc.T("quality"), y);
            var q = Row(box, y - 52);
            // One button per enum value, in declaration order; the current tier is drawn yellow.
            foreach (Quality.Tier t in Enum.GetValues(typeof(Quality.Tier))) {
                var tier = t;
                var b = Ui.Button(q, Loc.T(Quality.Key(t)), t == Quality.Current ? Look.Yellow : Look.Plum, () => {
                    Quality.Apply(tier);
                    // Stored as the tier's int, which ApplySaved casts back at the next launch.
                    PlayerPrefs.SetInt("mibera.quality", (int)tier);
                    PlayerPrefs.Save();
                    Render();
                }, 24);
                b.Rect.sizeDelta = new Vector2(300, 56);
            }

            // Affichage (PC) : plein écran / fenêtré.
            y -= 130;
            Section(box, "units", Loc.T("pc.display"), y);
            var d = Row(box, y - 52);
            // Any mode other than Windowed counts as fullscreen here, so exclusive fullscreen also
            // highlights the fullscreen button.
            bool isFull = Screen.fullScreenMode != FullScreenMode.Windowed;
            foreach (bool full in new[] { false, true }) {
                bool want = full;
                var b = Ui.Button(d, Loc.T(full ? "pc.fullscreen" : "pc.windowed"),
                                  isFull == full ? Look.Yellow : Look.Plum, () => {
                    Screen.fullScreenMode = want ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                    // Going windowed also forces a 1600×900 window.
                    if (!want) Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
                    PlayerPrefs.SetInt("mibera.fullscreen", want ? 1 : 0);
                    PlayerPrefs.Save();
                    // Le changement de résolution est asynchrone : on re-mesure.
                    Invoke(nameof(Render), 0.2f);
                }, 24);
                b.Rect.sizeDelta = new Vector2(300, 56);
            }

            // Sons.
            y -= 130;
            Section(box, "levelup", Loc.T("pc.sound"), y);
            var s = Row(box, y - 52);
            // The mute toggle refreshes Music too, and the click sound plays after the toggle.
            Ui.Button(s, Loc.T(Sfx.Muted ? "ui.soundOff" : "ui.soundOn"), Sfx.Muted ? Look.Plum : Look.Green, () => {
                Sfx.Muted = !Sfx.Muted;
                Music.Refresh();
                Render();
                Sfx.Play(Snd.Click);
            }, 22).Rect.sizeDelta = new Vector2(220, 56);
            Ui.Button(s, "−", Look.Plum, () => { Sfx.Volume -= 0.1f; Render(); Sfx.Play(Snd.Buy); }, 30).Rect.sizeDelta = new Vector2(70, 56);
            // The volume is shown as a rounded percentage, for example 0.7 → 70.
            var vol = Ui.Label(s, Loc.T("pc.volume", "n", Mathf.RoundToInt(Sfx.Volume * 100)), 24, Ui.Cream);
            vol.rectTransform.sizeDelta = new Vector2(180, 56);
            Ui.Fit(vol, 12);
            Ui.Button(s, "+", Look.Plum, () => { Sfx.Volume += 0.1f; Render(); Sfx.Play(Snd.Buy); }, 30).Rect.sizeDelta = new Vector2(70, 56);
            // The music buttons change Music.Volume in steps of 0.1 and, unlike the sound buttons,
            // play no feedback sound.
            Ui.Button(s, "−", Look.Plum, () => { Music.Volume -= 0.1f; Render(); }, 30).Rect.sizeDelta = new Vector2(70, 56);
            var music = Ui.Label(s, Loc.T("pc.music", "n", Mathf.RoundToInt(Music.Volume * 100)), 22, Ui.Cream);
            music.rectTransform.sizeDelta = new Vector2(190, 56);
            Ui.Fit(music, 12);
            Ui.Button(s, "+", Look.Plum, () => { Music.Volume += 0.1f; Render(); }, 30).Rect.sizeDelta = new Vector2(70, 56);

            // Tutoriel rejouable + le coach de partie.
            y -= 130;
            Section(box, "star", Loc.T("coach.title"), y);
            var tut = Row(box, y - 52);
            Ui.Button(tut, Loc.T("tuto.open"), Look.Yellow, () => {
                // Only deactivates, so OnClosed does not fire. The tutorial's one-shot callback
                // clears itself and reopens this screen when the tutorial closes.
                gameObject.SetActive(false);
                _app.Tutorial.OnClosed = () => { _app.Tutorial.OnClosed = null; Show(); };
                _app.Tutorial.Show(0);
            }, 22).Rect.sizeDelta = new Vector2(300, 56);
            Ui.Button(tut, Loc.T(Coach.Enabled ? "coach.on" : "coach.off"), Coach.Enabled ? Look.Green : Look.Plum, () => {
                Coach.Enabled = !Coach.Enabled;
                // Turning the coach back on also resets it through Coach.Reset.
                if (Coach.Enabled) Coach.Reset();
                Render();
            }, 20).Rect.sizeDelta = new Vector2(420, 56);
            var hint = Ui.Label(box, Loc.T("coach.settingHint"), 19, Ui.Muted, anchor: TextAnchor.UpperLeft);
            Ui.At(hint.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(62, y - 116), new Vector2(940, 34));
            Ui.Fit(hint, 11);

            // Joindre un serveur (test multijoueur) : saisir son URL, puis "Joindre".
            y -= 150;
            Section(box, "gear", Loc.T("pc.server"), y);
            var fieldBg = Ui.Panel(box, "Champ", new Color(0.06f, 0.03f, 0.1f, 0.95f), false);
            Ui.At(fieldBg.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, y - 52), new Vector2(640, 56));
            var text = Ui.Label(fieldBg.transform, "", 24, Ui.Cream, TextAnchor.MiddleLeft, false);
            Ui.Fill(text.rectTransform, 14);
            var input = fieldBg.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.characterLimit = 120;
            // The field starts with the current server address.
            input.text = Api.Server;

            var join = Ui.Button(box, Loc.T("pc.connect"), Look.Blue, async () => {
                string url = input.text.Trim().TrimEnd('/');
                if (!url.StartsWith("http")) url = "http://" + url;
                string old = Api.Server;
                // The new address is set before the probe because Api.Profile is the request that
                // tests it. It is saved to PlayerPrefs only when that call succeeds.
                Api.Server = url;
                try {
                    await Api.Profile();
                    PlayerPrefs.SetString("mibera.server", url);
                    PlayerPrefs.Save();
                    _app.Toast.Show(Loc.T("pc.connected"), 2.6f);
                } catch (Exception) {
                    // Any exception restores the previous address, so a failed attempt leaves the
                    // connection as it was.
                    Api.Server = old;
                    _app.Toast.Show(Loc.T("ui.serverError"), 2.6f);
                }
            }, 24);
            Ui.At(join.Rect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(720, y - 52), new Vector2(280, 56));

            var srvHint = Ui.Label(box, Loc.T("pc.serverHint"), 19, Ui.Muted, anchor: TextAnchor.UpperLeft);
            Ui.At(srvHint.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(62, y - 116), new Vector2(940, 34));
            Ui.Fit(srvHint, 11);

            // Confidentialité + suppression du profil (RGPD).
            var foot = Row(box, y - 166, 50);
            Ui.Button(foot, Loc.T("ui.privacy"), Look.Ghost, () => Application.OpenURL(Api.PrivacyUrl), 20)
                .Rect.sizeDelta = new Vector2(420, 50);
            // With a session, the button opens the account screen instead of offering profile
            // deletion.
            if (Auth.HasSession) {
                // Compte lié : on le gère depuis "Mon compte" (tous les profils).
                Ui.Button(foot, Loc.T("account.title"), Look.Yellow, () => {
                    gameObject.SetActive(false);
                    _app.Account.Show();
                }, 20).Rect.sizeDelta = new Vector2(340, 50);
            } else {
                Ui.Button(foot, Loc.T("ui.deleteProfile"), Look.Red, ConfirmDelete, 20)
                    .Rect.sizeDelta = new Vector2(340, 50);
            }

            // Version.
            Ui.At(Ui.Label(box, Loc.T("pc.version") + " " + Application.version, 18, Ui.Muted).rectTransform,
                  new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 18), new Vector2(900, 30));
        }

        /// Seconde confirmation volontairement *dans* la fenêtre de réglages :
        /// l'article 17 compte un geste délibéré, pas un clic réflexe.
        void ConfirmDelete() {
            // Replaces the settings content in the same root. Both "No" and a failed delete call
            // Render to bring the settings panel back.
            Ui.Clear(_root);
            var scrim = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.75f));
            Ui.Fill(scrim.rectTransform);
            scrim.raycastTarget = true;

            var box = Ui.Panel(_root, "Confirmation", Ui.Plum).rectTransform;
            Ui.At(box, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 420));

            Ui.At(Ui.Label(box, Loc.T("ui.deleteProfile"), 38, Ui.Gold).rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -20), new Vector2(700, 52));
            var msg = Ui.Label(box, Loc.T("ui.deleteConfirm"), 22, Ui.Cream);
            Ui.At(msg.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -90), new Vector2(680, 170));
            Ui.Fit(msg, 12);

            Ui.At(Ui.Button(box, Loc.T("ui.deleteYes"), Look.Red, async () => {
                // A failed deletion shows a toast, rebuilds the settings and returns before the
                // overlay is hidden.
                try { await Api.DeleteProfile(); }
                catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError"), 2.6f); Render(); return; }
                // After a successful delete, the overlay is deactivated without Hide, so OnClosed
                // does not fire, and the app returns to the lobby.
                gameObject.SetActive(false);
                _app.ShowLobby();
            }, 24).Rect, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(170, 30), new Vector2(300, 72));
            Ui.At(Ui.Button(box, Loc.T("ui.deleteNo"), Look.Blue, Render, 24).Rect,
                  new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-170, 30), new Vector2(300, 72));
        }

        /// <summary>
        /// Draws the header for a section: a 36-pixel icon at x = 60 and its label at x = 108, both
        /// anchored to the box's top-left at height y.
        /// </summary>
        static void Section(RectTransform box, string icon, string label, float y) {
            Ui.At(Ui.Icon(box, icon, 36).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, y), new Vector2(36, 36));
            Ui.At(Ui.Label(box, label, 28, Ui.Cream, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(108, y + 2), new Vector2(700, 40));
        }

        /// <summary>
        /// Creates a 960-wide horizontal row, anchored top-left at x = 60, with 12 spacing between
        /// children as applied by Ui.Row; the buttons set their own sizes.
        /// </summary>
        static RectTransform Row(RectTransform box, float y, float h = 56) {
            var row = Ui.Node(box, "Ligne");
            Ui.At(row, new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, y), new Vector2(960, h));
            Ui.Row(row, 12);
            return row;
        }

        /// <summary>
        /// Runs only while the overlay is active, so Escape closes it through Hide, which also
        /// fires OnClosed, even while the delete confirmation is shown.
        /// </summary>
        void Update() {
            // Échap = retour (menu pause, POC PC).
            if (Input.GetKeyDown(KeyCode.Escape)) Hide();
        }
    }
}
