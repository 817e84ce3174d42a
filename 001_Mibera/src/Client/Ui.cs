/*
 * Builds Unity UI elements entirely in code: every creator makes a child RectTransform through
 * Node, adds Image, Text or Button components, and styles them from the shared palette and from
 * sprites generated at runtime. Generated sprites are made lazily on first use and kept in static
 * fields, so every panel, bar and button shares the same few textures. Labels carry a FontRole and
 * get their font through Apply; after a language switch, Refont runs Apply again over a subtree.
 * Button assembles a Label, Fit and Press into one control, and Bar returns the fill rect that
 * SetBar later stretches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>
    /// Primitives d'interface sur le style fete (rendu code, pas d'images). Toutes les
    /// creations passent par ici pour rester coherentes.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Parsed once at type initialisation; a malformed hex string would show up as magenta
        /// rather than throw.
        /// </summary>
        public static readonly Color Navy = Hex("#14203f");
        public static readonly Color Plum = Hex("#2b1b3d");
        public static readonly Color PlumDeep = Hex("#1b1027");
        public static readonly Color PlumLight = Hex("#4a3266");
        public static readonly Color Gold = Hex("#ffc93c");
        public static readonly Color GoldDark = Hex("#c98a12");
        public static readonly Color Cream = Hex("#fff3d6");
        public static readonly Color Muted = Hex("#c9b8de");
        public static readonly Color Red = Hex("#ff5d5d");
        public static readonly Color Green = Hex("#5fd068");
        public static readonly Color Blue = Hex("#5aa9ff");

        /// <summary>
        /// Null until the matching method is first called; each is then reused for every later
        /// element.
        /// </summary>
        private static Sprite _round, _roundGrad, _frame, _circle, _white;
        /// <summary>
        /// Keyed by Resources path. Null results are stored too, so a missing asset is looked up on
        /// disk only once and keeps returning null afterwards.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new();

        /// <summary>Icone de chaque origine.</summary>
        public static readonly Dictionary<string, string> OriginIcon = new()
        {
            ["Aubeval"] = "sun", ["Sylvanie"] = "leaf", ["Fer"] = "hammer", ["Horde"] = "tusk",
            ["Ossuaire"] = "skull", ["Cendres"] = "flame", ["Wild"] = "paw",
        };
        /// <summary>
        /// Values are icon names; the Beast role and the Wild origin share the same icon.
        /// </summary>
        public static readonly Dictionary<string, string> RoleIcon = new()
        {
            ["Guardian"] = "tank", ["Blade"] = "sword", ["Archer"] = "ranged",
            ["Arcanist"] = "crystal", ["Shadow"] = "assassin", ["Priest"] = "healer", ["Beast"] = "paw",
        };
        /// <summary>Poste de chaque role.</summary>
        public static readonly Dictionary<string, string> Position = new()
        {
            ["Guardian"] = "tank", ["Blade"] = "front", ["Beast"] = "front", ["Shadow"] = "flank",
            ["Archer"] = "back", ["Arcanist"] = "back", ["Priest"] = "back",
        };
        /// <summary>Icone du poste.</summary>
        public static readonly Dictionary<string, string> PositionIcon = new()
        {
            ["tank"] = "tank", ["front"] = "sword", ["back"] = "ranged", ["flank"] = "assassin",
        };
        /// <summary>
        /// Uses the same four position keys as Position and PositionIcon.
        /// </summary>
        public static readonly Dictionary<string, Color> PositionColor = new()
        {
            ["tank"] = Hex("#d99a1c"), ["front"] = Hex("#d4423f"), ["back"] = Hex("#2f9a55"), ["flank"] = Hex("#8b52dd"),
        };
        /// <summary>Composant d'equipement : icone + couleur.</summary>
        public static readonly string[] ComponentIcon = new[] { "sword", "ranged", "crystal", "tank", "cloak", "heart" };
        /// <summary>
        /// Parallel to ComponentIcon by index: entry i of both arrays describes the same component,
        /// so both must keep the same length (six here).
        /// </summary>
        public static readonly Color[] ComponentColor = new[]
        {
            Hex("#ff6b5b"), Hex("#7fd36b"), Hex("#b27bff"), Hex("#9aa7b8"), Hex("#5aa9ff"), Hex("#ffb347"),
        };

        /// <summary>Police resolue selon la langue courante.</summary>
        public static Font Font => Loc.Font();

        public static Color Hex(string hex)
        {
            // Accepts the "#rrggbb" form used throughout this class.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;
        }

        /// <summary>
        /// Costs 1 to 4 get their own colour; any other value, including 0, negatives or 5 and
        /// above, falls through to the same gold as Gold.
        /// </summary>
        public static Color CostColor(int cost) => cost switch
        {
            1 => Hex("#9aa7b8"), 2 => Hex("#5fd068"), 3 => Hex("#3fa9ff"), 4 => Hex("#b27bff"), _ => Hex("#ffc93c"),
        };

        /// <summary>
        /// Looks up the enum's name as text; a role missing from Position is placed "front".
        /// </summary>
        public static string PositionOf(Evolve.Sim.Role role) => Position.TryGetValue(role.ToString(), out var p) ? p : "front";

        // ---------- Construction ----------

        public static RectTransform Node(Transform parent, string name)
        {
            // With worldPositionStays false the new node takes local coordinates relative to its
            // parent instead of keeping a world-space transform.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Stretches to the parent's rect. A positive inset shrinks each side; a negative one grows
        /// it, as Panel does with -1 so the frame overhangs by one unit.
        /// </summary>
        public static RectTransform Fill(RectTransform rt, float inset = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        /// <summary>
        /// Anchors collapse to one point, so size is absolute and pos is an offset from that point;
        /// e.g. anchor (1,0), pivot (1,0), pos (-10,10) puts the bottom-right corner 10 units in
        /// from the parent's bottom-right.
        /// </summary>
        public static RectTransform At(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>Panneau arrondi avec liseré or optionnel (le cadre des fenetres et cartes).</summary>
        public static Image Panel(Transform parent, string name, Color color, bool frame = true)
        {
            var rt = Node(parent, name);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = Round();
            img.type = Image.Type.Sliced;
            img.color = color;
            if (frame)
            {
                // Added as a child after the background, so it draws on top of it.
                var border = Node(rt, "Cadre");
                Fill(border, -1);
                var b = border.gameObject.AddComponent<Image>();
                b.sprite = Frame();
                b.type = Image.Type.Sliced;
                b.color = new Color(Gold.r, Gold.g, Gold.b, 0.55f);
                // Clicks pass through the frame to the panel image underneath.
                b.raycastTarget = false;
            }
            return img;
        }

        /// <summary>
        /// Without a sprite the white square is used, so color alone sets the fill.
        /// </summary>
        public static Image Rect(Transform parent, string name, Color color, Sprite sprite = null)
        {
            var img = Node(parent, name).gameObject.AddComponent<Image>();
            img.sprite = sprite ?? White();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Texte avec contour sombre (lisible sur tout fond de l'artwork).</summary>
        public static Text Label(Transform parent, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleCenter, bool outline = true, bool? display = null)
        {
            var rt = Node(parent, "Texte");
            var t = rt.gameObject.AddComponent<Text>();
            var role = rt.gameObject.AddComponent<FontRole>();
            // Unless the caller decides, size picks the font: 26 gives the body font, 32 the
            // display font.
            role.Display = display ?? size >= 30;
            // Le retour a la ligne CJK doit etre pose avant le premier build.
            rt.gameObject.AddComponent<CjkWrap>();
            // Must follow the FontRole line, since Apply reads that component to choose the font.
            Apply(t);
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Tags in the text are shown literally instead of being parsed.
            t.supportRichText = false;
            if (outline)
            {
                var o = rt.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(Navy.r, Navy.g, Navy.b, 0.85f);
                // Offset down and to the right, so the dark edge reads as a drop outline.
                o.effectDistance = new Vector2(1.6f, -1.6f);
            }
            return t;
        }

        /// <summary>Applique la police de la langue courante a un texte (noms propres = police d'affichage).</summary>
        public static void Apply(Text t)
        {
            var role = t.GetComponent<FontRole>();
            // A text without FontRole gets the body font.
            var font = role != null && role.Display ? Loc.DisplayFont() : Loc.Font();
            t.font = font;
            t.fontStyle = Loc.Style(font);
        }

        /// <summary>Reapplique la police de la langue courante aux textes d'une zone (hors textes fixes).</summary>
        public static void Refont(Transform root)
        {
            // Includes inactive children. Texts without a FontRole are skipped as well as Fixed
            // ones, so only texts built by Label, or given a FontRole by hand, are refonted.
            foreach (var t in root.GetComponentsInChildren<Text>(true))
            {
                var role = t.GetComponent<FontRole>();
                if (role != null && !role.Fixed) Apply(t);
            }
        }

        /// <summary>
        /// The maximum is taken from the current fontSize, so call this after the size is set; text
        /// then shrinks down to min and is cut vertically rather than overflowing.
        /// </summary>
        public static Text Fit(Text t, int min)
        {
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = min;
            t.resizeTextMaxSize = t.fontSize;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        // ---------- Icones (Resources/Icons) ----------

        public static Image Icon(Transform parent, string icon, float size)
        {
            var rt = Node(parent, "Icone " + icon);
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            // "ecu" is read from the Portraits folder; every other name from Icons.
            img.sprite = icon == "ecu" ? Sprite("Portraits/icons_ecu") : Sprite("Icons/" + icon);
            // Non-square art is kept in proportion inside the square node.
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        // ---------- Boutons : press subtil, hover, desactive ----------

        public sealed class UiButton
        {
            public Button Button;
            public Image Image;
            public Text Text;
            public RectTransform Rect => (RectTransform)Button.transform;
            public bool Interactable { get => Button.interactable; set => Button.interactable = value; }
        }

        public static UiButton Button(Transform parent, string label, Look look, System.Action onClick, int size = 26)
        {
            var rt = Node(parent, "Bouton");
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = RoundGrad();
            img.type = Image.Type.Sliced;
            var (bg, fg) = Colors(look);
            img.color = bg;
            var shadow = rt.gameObject.AddComponent<Outline>();
            // The Ghost look gets a fully transparent outline, so it has no drop edge.
            shadow.effectColor = look == Look.Ghost ? new Color(0, 0, 0, 0) : Navy;
            shadow.effectDistance = new Vector2(2.5f, -2.5f);

            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            var colors = b.colors;
            colors.normalColor = Color.white;
            // These tints multiply img.color, which holds the look's colour; highlighted goes
            // slightly above white to brighten, pressed darkens.
            colors.highlightedColor = new Color(1.08f, 1.08f, 1.08f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f);
            colors.disabledColor = new Color(0.55f, 0.55f, 0.6f, 0.8f);
            colors.fadeDuration = 0.06f;
            b.colors = colors;
            // Registered first, so the click sound plays before the caller's action.
            b.onClick.AddListener(() => Sfx.Play(Snd.Click, 0.6f));
            // A null onClick only leaves the sound.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            // Press looks up its Selectable in Awake, which runs as soon as it is added; adding it
            // after the Button is what lets it skip the scale effect on disabled buttons.
            rt.gameObject.AddComponent<Press>();

            // Yellow and Ghost buttons get no dark outline on their text.
            var txt = Label(rt, label, size, fg, outline: look != Look.Yellow && look != Look.Ghost, display: true);
            // Boutons : police de titre (caractère), et jamais de débordement —
            // quelle que soit la langue cible. On réduit plutôt que de déborder.
            Fill(txt.rectTransform, 6);
            // Shrinks to half the size but never below 10: size 26 gives 13, size 16 gives 10.
            Fit(txt, Mathf.Max(10, size / 2));
            if (look == Look.Yellow)
            {
                // A faint light line under the text on the yellow background.
                var shadow2 = txt.gameObject.AddComponent<Shadow>();
                shadow2.effectColor = new Color(1, 1, 1, 0.35f);
                shadow2.effectDistance = new Vector2(0, -1.5f);
            }
            return new UiButton { Button = b, Image = img, Text = txt };
        }

        /// <summary>
        /// Ghost, and any value not listed, is a nearly transparent white with cream text.
        /// </summary>
        private static (Color bg, Color fg) Colors(Look look) => look switch
        {
            Look.Yellow => (Hex("#ffd23f"), Navy),
            Look.Green => (Hex("#4fc25a"), Color.white),
            Look.Red => (Hex("#ef4f5a"), Color.white),
            Look.Blue => (Hex("#4b8fe8"), Color.white),
            Look.Plum => (PlumLight, Cream),
            _ => (new Color(1, 1, 1, 0.08f), Cream),
        };

        // ---------- Barres (HP, recharge, xp) ----------

        /// <summary>Barre arrondie sombre + remplissage coloré ; renvoie le remplissage (à étirer).</summary>
        public static RectTransform Bar(Transform parent, Color fill, out RectTransform root)
        {
            // root is handed back so the caller can place and size the whole bar; the return value
            // is the fill only.
            root = Node(parent, "Barre");
            var bg = root.gameObject.AddComponent<Image>();
            bg.sprite = Round();
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.05f, 0.03f, 0.08f, 0.85f);
            bg.raycastTarget = false;
            var rt = Node(root, "Remplissage");
            // The fill spans the background with a 2-unit margin; SetBar later moves only
            // anchorMax.x.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1, 1);
            rt.offsetMin = new Vector2(2, 2);
            rt.offsetMax = new Vector2(-2, -2);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = Round();
            img.type = Image.Type.Sliced;
            img.color = fill;
            img.raycastTarget = false;
            return rt;
        }

        public static void SetBar(RectTransform fill, float k)
        {
            // k is clamped to 0..1; e.g. k = 0.25 makes the fill cover the left quarter, less the
            // margins.
            fill.anchorMax = new Vector2(Mathf.Clamp01(k), 1);
            // At k of 0.001 or less the fill is hidden entirely.
            fill.gameObject.SetActive(k > 0.001f);
        }

        // ---------- Mise en page ----------

        public static HorizontalLayoutGroup Row(RectTransform rt, float spacing,
            TextAnchor align = TextAnchor.MiddleCenter)
        {
            // Children are positioned but keep the sizes they were given.
            var h = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childAlignment = align;
            h.childControlWidth = false;
            h.childControlHeight = false;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            return h;
        }

        public static VerticalLayoutGroup Column(RectTransform rt, float spacing,
            TextAnchor align = TextAnchor.UpperCenter)
        {
            var v = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.childAlignment = align;
            v.childControlWidth = false;
            v.childControlHeight = false;
            v.childForceExpandWidth = false;
            v.childForceExpandHeight = false;
            return v;
        }

        public static void Clear(Transform t)
        {
            // Destroy takes effect at the end of the frame, so the children still count under t
            // until then.
            for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
        }

        // ---------- Sprites generes ----------

        public static Sprite Sprite(string path)
        {
            if (Sprites.TryGetValue(path, out var s)) return s;
            s = Resources.Load<Sprite>(path);
            Sprites[path] = s;
            return s;
        }

        /// <summary>Portrait de la créature (base / a / b / awakened), repli sur base. Null si absent.</summary>
        public static Sprite Portrait(string creature, string branch = "None", bool awakened = false)
        {
            // awakened wins over branch; any branch other than "A" or "B" maps to "base".
            var b = awakened ? "awakened" : branch == "A" ? "a" : branch == "B" ? "b" : "base";
            // When the variant is missing, the base portrait is tried; if that is missing too the
            // result is null.
            return Sprite("Portraits/" + creature + "_" + b) ?? Sprite("Portraits/" + creature + "_base");
        }

        /// <summary>Panneau plein arrondi, 9-slice symétrique.</summary>
        public static Sprite Round()
        {
            // 64 px texture with radius 18; Make uses the radius as the 9-slice border.
            return _round ??= Make(64, 18, false, false);
        }

        /// <summary>Bouton : léger dégradé vertical.</summary>
        public static Sprite RoundGrad()
        {
            return _roundGrad ??= Make(64, 18, true, false);
        }

        /// <summary>Anneau qui se superpose au panneau (fond transparent).</summary>
        public static Sprite Frame()
        {
            return _frame ??= Make(64, 18, false, true);
        }

        public static Sprite Circle()
        {
            // Radius 32 is half of 64, so the corners meet and the shape is a full disc.
            return _circle ??= Make(64, 32, false, false);
        }


        /// <summary>Carré blanc : la couleur de l'image le teinte.</summary>
        public static Sprite White()
        {
            if (_white != null) return _white;
            // 4x4 opaque white texture, built once and tinted by each Image.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply();
            return _white = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        }

        private static Sprite Make(int size, int radius, bool gradient, bool ring)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Clamps the pixel centre to the inner square, so d is its distance from that
                    // square: zero inside, and growing only past the rounded corners and edges.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // Antialiased edge: with radius 18, d = 17.5 gives alpha 1, d = 18 gives 0.5,
                    // d = 18.5 gives 0.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    // Makes everything with d at or below radius - 3.5 transparent, leaving a band
                    // about 3 to 4 px wide along the outer edge; e.g. radius 18 keeps d between
                    // 14.5 and 18.5.
                    if (ring) a *= Mathf.Clamp01(d - (radius - 3.5f));
                    // Touche plastique douce : reflet haut, ombre basse.
                    float shade = 1f;
                    if (gradient)
                    {
                        // t goes from 0 on the bottom row to 1 on the top row, since texture row 0
                        // is the bottom.
                        float t = (float)y / (size - 1);
                        shade = Mathf.Lerp(0.78f, 1f, t); // ombre basse, reflet haut
                        // For size 64 this is rows 58 to 60, drawn at full brightness.
                        if (y > size - 7 && y < size - 3) shade = 1f; // liseré clair en haut
                    }
                    byte c = (byte)(255 * shade);
                    px[y * size + x] = new Color32(c, c, c, (byte)(255 * a));
                }
            tex.SetPixels32(px);
            tex.Apply();
            // A border equal to the radius keeps the rounded corners unstretched when the Image is
            // sliced.
            float border = radius;
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }
    }

    /// <summary>Le style d'un bouton (voir Ui.Colors).</summary>
    public enum Look { Yellow, Green, Red, Blue, Plum, Ghost }
}
