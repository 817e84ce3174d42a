/*
 * Builds and runs a paged rules overlay. Create makes a hidden full-screen host, and Show
 * activates it, puts it on top and draws the requested page. Render wipes the host and rebuilds
 * the whole page from the current index into Pages: veil, box, animated scene, localized title and
 * text, progress dots and navigation buttons. Buttons, arrow keys and Go all route through Render,
 * so each page change rebuilds everything and starts a fresh Breathe coroutine on the new scene
 * panel. Close stores the "seen" flag in PlayerPrefs, hides the host and then fires OnClosed.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Evolve.Sim;

namespace Mibera.Client
{
    /// <summary>
    /// Écran des règles en pages illustrées : chaque page a sa petite scène animée.
    /// On passe avec les flèches ou les boutons, Échap ferme.
    /// </summary>
    public sealed class TutorialScreen : MonoBehaviour
    {
        /// <summary>
        /// Page ids in display order; each id picks a case in Scene and forms the localization keys
        /// "tuto.&lt;id&gt;.title" and "tuto.&lt;id&gt;.text", while the array length sets the
        /// number of progress dots and the last valid index.
        /// </summary>
        static readonly string[] Pages = {
            "goal", "shop", "board", "pckeys", "fight", "stars", "synergy",
            "economy", "items", "rounds", "chests",
        };

        /// <summary>
        /// Host that Render clears and refills; it is assigned only in Create.
        /// </summary>
        RectTransform _root;
        /// <summary>
        /// Current page index, kept within 0..Pages.Length-1 by the clamps in Show and Go.
        /// </summary>
        int _page;

        /// <summary>
        /// The component sits on the host itself, so its own active flag is the screen's
        /// visibility.
        /// </summary>
        public bool Visible => gameObject.activeSelf;
        public Action OnClosed;
        /// <summary>
        /// Reads the key that Close sets to 1; an absent key defaults to 0 and any value other than
        /// 1 also counts as not seen.
        /// </summary>
        public static bool Seen => PlayerPrefs.GetInt("mibera.tuto", 0) == 1;

        /// <summary>Crée l'écran, caché au départ.</summary>
        public static TutorialScreen Create(Transform parent)
        {
            // The host stretches over the parent, and the component is added to that same object
            // so SetActive in Show and Close toggles the whole screen.
            var host = Ui.Fill(Ui.Node(parent, "Regles"));
            var t = host.gameObject.AddComponent<TutorialScreen>();
            t._root = host;
            // While inactive, Update does not run, so keyboard input is ignored until Show.
            host.gameObject.SetActive(false);
            return t;
        }

        /// <summary>
        /// Out-of-range pages are clamped, e.g. Show(20) opens index 10, "chests"; SetAsLastSibling
        /// draws the screen above its siblings.
        /// </summary>
        public void Show(int page = 0)
        {
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            _page = Mathf.Clamp(page, 0, Pages.Length - 1);
            Render();
        }

        public void Close()
        {
            // Every exit path comes through here: Escape, the cross, skip, the final play button
            // and the right arrow on the last page, so each one marks the tutorial as seen.
            PlayerPrefs.SetInt("mibera.tuto", 1);
            PlayerPrefs.Save();
            gameObject.SetActive(false);
            OnClosed?.Invoke();
        }

        /// <summary>
        /// Clamping makes Go(-1) on page 0 or Go(11) on the last page simply redraw the same page.
        /// </summary>
        void Go(int page) { _page = Mathf.Clamp(page, 0, Pages.Length - 1); Render(); }

        void Render()
        {
            // Clearing first keeps widgets from piling up across pages; destroying the old stage
            // also ends its Breathe loop through the null test there.
            Ui.Clear(_root);
            // Voile, plus doux qu'un pavé noir : le jeu reste à voir derrière.
            var veil = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.72f));
            // The veil catches raycasts so clicks cannot reach the game behind the overlay.
            Ui.Fill(veil.rectTransform); veil.raycastTarget = true;

            var box = Ui.Panel(_root, "Boite", Ui.Plum, true).rectTransform;
            Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1160, 820));

            Ui.At(Ui.Label(box, Loc.T("tuto.title"), 34, Ui.Muted).rectTransform,
                new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -16), new Vector2(900, 46));

            // Cross button with an empty label; the close icon drawn on it is its only visual.
            var x = Ui.Button(box, "", Look.Ghost, Close, 20);
            Ui.At(x.Rect, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-12, -12), new Vector2(58, 58));
            Ui.At(Ui.Icon(x.Rect, "close", 32).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(32, 32));

            string id = Pages[_page];
            // La scène.
            var stage = Ui.Panel(box, "Scene", new Color(0.08f, 0.04f, 0.13f, 0.75f), false).rectTransform;
            Ui.At(stage, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -74), new Vector2(1060, 300));
            // Scene fills the stage and then starts the breathing animation on it.
            Scene(stage, id);

            var title = Ui.Label(box, Loc.T("tuto." + id + ".title"), 40, Ui.Gold);
            Ui.At(title.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -392), new Vector2(1060, 54));
            Ui.Fit(title, 20);
            var body = Ui.Label(box, Loc.T("tuto." + id + ".text"), 25, Ui.Cream, TextAnchor.UpperLeft);
            Ui.At(body.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -456), new Vector2(1040, 200));
            body.lineSpacing = 1.10f;
            Ui.Fit(body, 14);

            // Les points de progression.
            var dots = Ui.Node(box, "Points");
            Ui.At(dots, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 116), new Vector2(600, 20));
            Ui.Row(dots, 10, TextAnchor.MiddleCenter);
            // One dot per page; the current one is gold and 18 units wide, the others translucent
            // white and 12.
            for (int i = 0; i < Pages.Length; i++)
                Ui.Rect(dots, "Point", i == _page ? Ui.Gold : new Color(1, 1, 1, .25f), Ui.Circle())
                  .rectTransform.sizeDelta = new Vector2(i == _page ? 18 : 12, i == _page ? 18 : 12);

            // On the last page the next button turns into a red play button that closes, and the
            // skip button is left out.
            bool last = _page == Pages.Length - 1;
            // The lambdas read _page when clicked, not when built; prev is disabled on page 0
            // rather than relying on the clamp.
            var prev = Ui.Button(box, Loc.T("tuto.prev"), Look.Blue, () => Go(_page - 1), 26);
            Ui.At(prev.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-170, 30), new Vector2(300, 74));
            prev.Interactable = _page > 0;
            // The cast gives the conditional a delegate type, since a method group and a lambda
            // have none on their own.
            var next = Ui.Button(box, Loc.T(last ? "tuto.play" : "tuto.next"), last ? Look.Red : Look.Green,
                last ? (System.Action)Close : () => Go(_page + 1), 26);
            Ui.At(next.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(170, 30), new Vector2(300, 74));
            if (!last)
            {
                var skip = Ui.Button(box, Loc.T("tuto.skip"), Look.Ghost, Close, 20);
                Ui.At(skip.Rect, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -14), new Vector2(260, 54));
                skip.Text.color = Ui.Muted;
            }
        }

        // ------------------------------------------------------------------ scènes animées

        void Scene(RectTransform s, string id)
        {
            // An id with no case leaves the stage empty, though Breathe is still started on it.
            switch (id)
            {
                // Le podium de fin de partie.
                case "goal":
                    Podium(s, "morwen", 2, -260f, 140);
                    Podium(s, "ignar", 1, 0f, 200);
                    Podium(s, "gorbash", 3, 260f, 100);
                    break;

                // Le rayon : le prix se lit sur la carte.
                case "shop":
                    Card(s, "pip", -260f);
                    Card(s, "saule", 0f);
                    Card(s, "aube", 260f);
                    break;

                // Un héros posé sur le plateau, une flèche le désigne.
                case "board":
                    Hero(s, "elinor", 0f, 0f, 260f);
                    Ui.At(Ui.Label(s, "→", 80, Ui.Gold).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-230f, 0f), new Vector2(140, 100));
                    break;

                // Les raccourcis clavier et leurs icônes.
                case "pckeys":
                    Keys(s);
                    break;

                // Deux héros face à face, l'adversaire retourné.
                case "fight":
                    Hero(s, "elinor", -240f, 0f, 240f);
                    Icon(s, "sword", 0f, 0f, 110f);
                    Hero(s, "krug", 240f, 0f, 240f, true);
                    break;

                // Trois recrues réunies forgent un capitaine aux étoiles d'or.
                case "stars":
                    // Three small heroes at x = -420, -230 and -40, with plus signs at -325 and
                    // -135 halfway between them; the "=" at 120 leads to the large hero at 330.
                    for (int i = 0; i < 3; i++)
                    {
                        Hero(s, "lila", -420 + i * 190, -10f, 150);
                        if (i < 2) Text(s, "+", -325 + i * 190);
                    }
                    Text(s, "=", 120f);
                    Hero(s, "lila", 330f, 0f, 270);
                    Ui.At(Ui.Label(s, "★★", 48, Ui.Gold).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(330f, 120f), new Vector2(200, 60));
                    break;

                // Trois héros d'une même famille et son emblème.
                case "synergy":
                    Hero(s, "brokk", -260f, -10f, 220); Hero(s, "tordin", 0f, -10f, 220); Hero(s, "gunda", 260f, -10f, 220);
                    Icon(s, "hammer", 420f, 90f, 90);
                    break;

                case "economy":
                    Icon(s, "coin", -300f, 0f, 150);
                    Icon(s, "levelup", 0f, 0f, 150);
                    Icon(s, "units", 300f, 0f, 150);
                    break;

                // Un héros et l'objet qu'on peut lui confier.
                case "items":
                    Hero(s, "runar", -80f, 0f, 260f);
                    var box = Ui.Node(s, "Objet");
                    Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(170, 40), new Vector2(120, 120));
                    MatchScreen.ItemIcon(box, 2, 120f);
                    break;

                // Un combat de manche, l'adversaire retourné.
                case "rounds":
                    Hero(s, "zephyr", -240f, 0f, 240);
                    Icon(s, "sword", 0f, 0f, 110f);
                    Hero(s, "braisou", 240f, 0f, 220, true);
                    break;

                case "chests":
                    var chest = Ui.Rect(s, "Coffre", Color.white, Ui.Sprite("Portraits/chests_Gold"));
                    Ui.At(chest.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-120, 0), new Vector2(280, 270));
                    chest.preserveAspect = true;
                    Icon(s, "cards", 160f, 30f, 110f);
                    Icon(s, "ecu", 280f, -50f, 90f);
                    break;
            }
            // Tout ce beau monde respire.
            StartCoroutine(Breathe(s));
        }

        /// <summary>
        /// Portrait centered at (x, y) in a square box; flip mirrors it by a negative x scale,
        /// which Breathe keeps.
        /// </summary>
        static Image Hero(RectTransform s, string id, float x, float y, float size, bool flip = false)
        {
            var img = Ui.Rect(s, "Heros " + id, Color.white, Ui.Portrait(id));
            Ui.At(img.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), new Vector2(size, size));
            img.preserveAspect = true;
            if (flip) img.rectTransform.localScale = new Vector3(-1, 1, 1);
            return img;
        }

        static void Icon(RectTransform s, string icon, float x, float y, float size)
            => Ui.At(Ui.Icon(s, icon, size).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), new Vector2(size, size));

        static void Text(RectTransform s, string t, float x)
            => Ui.At(Ui.Label(s, t, 64, Ui.Gold).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, 0), new Vector2(80, 90));

        /// <summary>
        /// The step is 45% of height tall; for place 1 with height 200 it is 90 tall from y = 14,
        /// and the portrait starts at 14 + 90 - 10 = 94, overlapping the step by 10 units.
        /// </summary>
        static void Podium(RectTransform s, string hero, int place, float x, float height)
        {
            // Place 1 is gold, place 2 uses the first hex color, and any other place uses the
            // second.
            var marche = Ui.Panel(s, "Marche", place == 2 ? Ui.Hex("#d7e1ef") : place == 1 ? Ui.Gold : Ui.Hex("#d39550"), false);
            Ui.At(marche.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(x, 14), new Vector2(170, height * .45f));
            Ui.Fill(Ui.Label(marche.transform, place.ToString(), 40, Ui.Navy, TextAnchor.MiddleCenter, false).rectTransform, 0);
            var f = Ui.Rect(s, "Heros", Color.white, Ui.Portrait(hero));
            Ui.At(f.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(x, 14 + height * .45f - 10), new Vector2(170, 170));
            f.preserveAspect = true;
        }

        static void Card(RectTransform s, string hero, float x)
        {
            // The card's tint lies 40% of the way from the base plum toward the cost color, and
            // its frame uses the full cost color.
            int cost = Catalog.Get(hero).Cost;
            var c = Ui.Panel(s, "Carte", Color.Lerp(Ui.PlumLight, Ui.CostColor(cost), .4f), false);
            Ui.At(c.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, 0), new Vector2(200, 250));
            var rarity = Ui.Rect(c.transform, "Rarete", Ui.CostColor(cost), Ui.Frame());
            rarity.type = Image.Type.Sliced; Ui.Fill(rarity.rectTransform, -3);
            var p = Ui.Rect(c.transform, "Portrait", Color.white, Ui.Portrait(hero));
            Ui.At(p.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(180, 180));
            p.preserveAspect = true;
            Ui.At(Ui.Icon(c.transform, "coin", 34).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-24, 30), new Vector2(34, 34));
            Ui.At(Ui.Label(c.transform, cost.ToString(), 32, Ui.Gold).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(20, 30), new Vector2(50, 44));
        }

        static void Keys(RectTransform s)
        {
            // keys and icons are parallel arrays read with the same index; the empty key is drawn
            // as a wider, flatter bar.
            string[] keys = { "1-5", "D", "F", "", "Tab", "Esc" };
            string[] icons = { "coin", "refresh", "levelup", "sword", "clock", "close" };
            for (int i = 0; i < keys.Length; i++)
            {
                // Six keys 170 apart span x = -425 to 425, centered on the stage.
                float x = -425 + i * 170;
                var k = Ui.Panel(s, "Touche", Ui.Hex("#e9e2f2"), false);
                Ui.At(k.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, 30), new Vector2(keys[i] == "" ? 150 : 130, keys[i] == "" ? 60 : 110));
                k.gameObject.AddComponent<Outline>().effectColor = Ui.Navy;
                var t = Ui.Label(k.transform, keys[i], 40, Ui.Navy, TextAnchor.MiddleCenter, false);
                Ui.Fill(t.rectTransform);
                Ui.Fit(t, 18);
                Ui.At(Ui.Icon(s, icons[i], 56).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, -86), new Vector2(56, 56));
            }
        }

        /// <summary>
        /// Every frame, each child is scaled by 1 + 0.025·sin(2.2t + 0.9i), shifting the phase per
        /// child index. Unscaled time keeps it moving when the time scale is 0. The x sign is read
        /// back first so mirrored heroes stay mirrored, and the whole localScale is overwritten, z
        /// included.
        /// </summary>
        IEnumerator Breathe(RectTransform s)
        {
            // La scène peut être rebâtie en plein cycle : on teste aussi le GameObject.
            while (s != null && s.gameObject.activeInHierarchy)
            {
                float t = Time.unscaledTime;
                for (int i = 0; i < s.childCount; i++)
                {
                    var c = s.GetChild(i);
                    float sign = Mathf.Sign(c.localScale.x);
                    float k = 1f + 0.025f * Mathf.Sin(t * 2.2f + i * .9f);
                    c.localScale = new Vector3(sign * k, k, 1);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Runs only while the screen is active. The right arrow on the last page closes just like
        /// the play button, and the left arrow does nothing on page 0.
        /// </summary>
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (_page == Pages.Length - 1) Close(); else Go(_page + 1);
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow) && _page > 0) Go(_page - 1);
        }
    }
}
