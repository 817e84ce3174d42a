/*
 * Builds and runs a text-only lab HUD over a battle scene. Create makes a screen-space canvas,
 * plus an EventSystem if the scene has none. The caller then sets Director and Rig and calls
 * Build, which lays out the labels and the button bar inside the screen's safe area. Buttons and
 * keyboard keys share the same handlers: they change the slow and pause state, the camera mode or
 * the quality level, or restart the battle. Every label is rewritten by Refresh, which also runs
 * whenever Loc.Changed fires. Update follows screen rotation, averages the FPS and animates the
 * banner.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Mibera
{
    /// <summary>
    /// Interface de laboratoire : texte uniquement, pour vérifier que chaque
    /// langue se lit sans surprise avant que les textures d’interface soient
    /// dessinées. Ce n’est pas l’interface du jeu, qui sera peinte.
    /// </summary>
    public sealed class LabUI : MonoBehaviour
    {
        public Canvas Canvas;
        Text _title, _hint, _fps, _banner;
        Text _slowLabel, _pauseLabel, _camLabel, _qualityLabel, _replayLabel;
        /// <summary>
        /// Unscaled seconds and frame count since the FPS label was last written.
        /// </summary>
        float _fpsAcc;
        int _fpsFrames;
        /// <summary>
        /// Kept apart because the time scale depends on both: pause wins, then slow.
        /// </summary>
        bool _slow, _paused;
        public BattleDirector Director;
        public CameraRig Rig;

        public static LabUI Create(Transform parent)
        {
            var canvasObj = new GameObject("Interface");
            canvasObj.transform.SetParent(parent, false);
            var canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 10 draws this canvas above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 10;
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weights width and height equally when scaling from the reference resolution.
            scaler.matchWidthOrHeight = 0.5f;
            FitScaler(scaler);
            canvasObj.AddComponent<GraphicRaycaster>();

            // An EventSystem is created only when none exists, so the buttons get clicks without
            // adding a second one.
            if (Object.FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.transform.SetParent(parent, false);
                es.AddComponent<UnityEngine.EventSystems.EventSystem>();
                es.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Build is not called here, so the caller can assign Director and Rig before the first
            // Refresh reads Rig.
            var ui = canvasObj.AddComponent<LabUI>();
            ui.Canvas = canvas;
            return ui;
        }

        public void Build()
        {
            // Loc.Font loads Loc on first use and picks the font for the language in use at this
            // moment. Refresh changes only the text, never this font.
            var font = Loc.Font();

            // zone sûre : pas sous l’encoche, la barre d’états ni les coins
            // arrondis. Tout le HUD vit dedans.
            var safe = Rect("ZoneSure", Canvas.transform);
            // Applied again by Update when the phone rotates.
            _safe = safe;
            ApplySafeArea(safe);

            // le titre et le compteur vont dans les coins, le conseil sous le
            // titre, le bandeau au centre
            _title = Label(safe, font, 26, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(18, -14));
            // The anchor and pivot are both the top-right corner, so the negative x offset moves
            // the counter inward.
            _fps = Label(safe, font, 20, TextAnchor.UpperRight,
                new Vector2(1, 1), new Vector2(-18, -16));
            _hint = Label(safe, font, 17, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(18, -50)); // sous le titre, jamais par-dessus
            _hint.color = new Color(1, 1, 1, 0.7f);
            _hint.horizontalOverflow = HorizontalWrapMode.Wrap; // il passe à la ligne, il ne déborde pas
            _hint.resizeTextForBestFit = true;
            _hint.resizeTextMinSize = 9;
            _hint.resizeTextMaxSize = 17;
            _hint.rectTransform.anchorMax = new Vector2(1, 1); // peut s'étendre jusqu'au bord droit
            // The anchors now span the full width, so -36 makes the hint 36 narrower than the safe
            // area. With the pivot at the left and x at 18, that leaves an 18-unit margin on each
            // side. It is 40 high.
            _hint.rectTransform.sizeDelta = new Vector2(-36, 40);
            _hint.gameObject.SetActive(!Application.isMobilePlatform); // pas de conseil sur mobile
            _banner = Label(safe, font, 84, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.6f), Vector2.zero);
            // A centred pivot makes the scale animation in Update grow from the middle of the
            // banner.
            _banner.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _banner.gameObject.SetActive(false);

            // barre de boutons étirée sur toute la largeur : en portrait un
            // "fit content" la laisserait déborder des deux côtés
            var buttons = Rect("Boutons", safe);
            buttons.anchorMin = new Vector2(0f, 0f);
            buttons.anchorMax = new Vector2(1f, 0f);
            buttons.pivot = new Vector2(0.5f, 0f);
            buttons.sizeDelta = new Vector2(0, 50);
            // The bar is pinned to the bottom edge, spans the full width, is 50 high and sits 12
            // above the bottom of the safe area.
            buttons.anchoredPosition = new Vector2(0, 12);
            var bar = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            bar.childAlignment = TextAnchor.MiddleCenter;
            bar.spacing = 6;
            bar.childControlWidth = bar.childControlHeight = true;
            // With each button's flexibleWidth of 1, every button gets an equal share of the
            // width.
            bar.childForceExpandWidth = bar.childForceExpandHeight = true; // se partagent l'espace
            bar.padding = new RectOffset(12, 12, 0, 0);

            // Creation order is the left-to-right order of the buttons.
            _replayLabel = Button(buttons, font, Replay);
            _slowLabel = Button(buttons, font, ToggleSlow);
            _pauseLabel = Button(buttons, font, TogglePause);
            _camLabel = Button(buttons, font, CycleCamera);
            _qualityLabel = Button(buttons, font, CycleQuality);

            // The static event would keep this instance alive: OnDestroy unsubscribes.
            Loc.Changed += Refresh;
            // Runs after every label exists, since Refresh writes to all of them.
            Refresh();
        }

        void OnDestroy() => Loc.Changed -= Refresh;

        /// <summary>Affiche une annonce agrandie au centre.</summary>
        public void ShowBanner(string key)
        {
            _banner.text = Loc.T(key);
            // Gold for "victory", red for "defeat", white for any other key. Update later
            // overwrites the alpha.
            _banner.color = key == "victory" ? new Color(1f, 0.85f, 0.35f)
                          : key == "defeat" ? new Color(1f, 0.45f, 0.4f)
                          : Color.white;
            _banner.gameObject.SetActive(true);
            // Zero starts the banner animation in Update.
            _bannerT = 0f;
        }
        /// <summary>
        /// -1 means no banner is animating.
        /// </summary>
        float _bannerT = -1f;

        void Refresh()
        {
            _title.text = Loc.T("title");
            _hint.text = Loc.T("hint");
            _replayLabel.text = Loc.T("replay");
            _slowLabel.text = Loc.T("slow");
            Tint(_slowLabel, _slow);
            _pauseLabel.text = Loc.T("pause");
            Tint(_pauseLabel, _paused);
            // With no Rig, the board camera name is shown.
            _camLabel.text = $"{Loc.T("camera")} : {Loc.T(Rig != null && Rig.CurrentMode == CameraRig.Mode.Hero ? "cam_hero" : "cam_board")}";
            _qualityLabel.text = $"{Loc.T("quality")} : {Loc.T(Quality.Key(Quality.Current))}";
        }

        bool _portrait;
        RectTransform _safe;

        /// <summary>Portrait : échelles plus amples pour tenir une main.</summary>
        static void FitScaler(CanvasScaler s)
        {
            // A square screen counts as landscape.
            bool portrait = Screen.height > Screen.width;
            s.referenceResolution = portrait ? new Vector2(540, 960) : new Vector2(1280, 720);
        }

        void Update()
        {
            // rotation du téléphone : la résolution de référence suit l'orientation
            bool portrait = Screen.height > Screen.width;
            // _portrait starts false, so on a portrait screen the first Update refits the scaler
            // and reapplies the safe area.
            if (portrait != _portrait)
            {
                _portrait = portrait;
                FitScaler(Canvas.GetComponent<CanvasScaler>());
                ApplySafeArea(_safe);
            }
            // touches de confort de lab
            if (Input.GetKeyDown(KeyCode.R)) Replay();
            if (Input.GetKeyDown(KeyCode.S)) ToggleSlow();
            if (Input.GetKeyDown(KeyCode.Space)) TogglePause();
            if (Input.GetKeyDown(KeyCode.C)) CycleCamera();
            if (Input.GetKeyDown(KeyCode.Q)) CycleQuality();
            // L = langue suivante (pour passer en revue les 8)
            if (Input.GetKeyDown(KeyCode.L))
            {
                // Steps to the next code and wraps around: "pt" at index 7 gives (7+1)%8 = 0,
                // which is "fr". An unknown code gives -1, so it also lands on "fr". Loc.Init then
                // fires Changed, which runs Refresh.
                int i = System.Array.IndexOf(Loc.Codes, Loc.Code);
                Loc.Init(Loc.Codes[(i + 1) % Loc.Codes.Length]);
            }

            _fpsAcc += Time.unscaledDeltaTime;
            _fpsFrames++;
            // Unscaled time keeps the reading correct while paused or slowed. For example, 30
            // frames in 0.5 s shows 60.
            if (_fpsAcc >= 0.5f)
            {
                _fps.text = $"{Mathf.RoundToInt(_fpsFrames / _fpsAcc)} {Loc.T("fps")}";
                _fpsAcc = 0;
                _fpsFrames = 0;
            }

            if (_bannerT >= 0f)
            {
                _bannerT += Time.unscaledDeltaTime;
                // The banner shrinks from 1.6 to 1 during the first 0.25 s. At 0.125 s the scale
                // is 1.3.
                float s = _bannerT < 0.25f ? Mathf.Lerp(1.6f, 1f, _bannerT / 0.25f) : 1f;
                _banner.rectTransform.localScale = Vector3.one * s;
                var c = _banner.color;
                // Alpha rises over the first 1/6 s and holds at 1 until 2.2 s. It then drops three
                // per second, reaching 0 at about 2.53 s. At 2.4 s it is 1 - 0.2*3 = 0.4.
                c.a = _bannerT < 2.2f ? Mathf.Clamp01(_bannerT * 6f)
                                      : Mathf.Clamp01(1f - (_bannerT - 2.2f) * 3f);
                _banner.color = c;
                // The banner is hidden and the timer is reset to idle.
                if (_bannerT > 2.6f) { _banner.gameObject.SetActive(false); _bannerT = -1f; }
            }
        }

        void Replay()
        {
            _banner.gameObject.SetActive(false);
            Director.Begin();
        }

        void ToggleSlow()
        {
            _slow = !_slow;
            // While paused, this only records the choice. TogglePause applies it when play
            // resumes.
            if (!_paused) Time.timeScale = _slow ? 0.25f : 1f;
            Refresh();
        }

        void TogglePause()
        {
            _paused = !_paused;
            // Resuming restores 0.25 or 1, depending on the slow flag.
            Time.timeScale = _paused ? 0f : (_slow ? 0.25f : 1f);
            Refresh();
        }

        void CycleCamera()
        {
            if (Rig != null)
                Rig.CurrentMode = Rig.CurrentMode == CameraRig.Mode.Board
                    ? CameraRig.Mode.Hero : CameraRig.Mode.Board;
            // Refresh runs even without a Rig, so the label still updates.
            Refresh();
        }

        /// <summary>Passe au niveau de qualité suivant.</summary>
        void CycleQuality()
        {
            Quality.Apply(Quality.Next(Quality.Current));
            Refresh();
        }

        static void Tint(Text label, bool on)
        {
            // The label's parent is the button object made in Button, so its Image is tinted.
            // Orange means on; the off colour matches the default set there.
            label.transform.parent.GetComponent<Image>().color =
                on ? new Color(0.78f, 0.52f, 0.16f, 0.95f)
                   : new Color(0.20f, 0.13f, 0.27f, 0.88f);
        }

        /// <summary>Reprend l’encoche et la barre de statut (mobile).</summary>
        static void ApplySafeArea(RectTransform rt)
        {
            var r = Screen.safeArea;
            // Converts the safe area from pixels to fractions of the screen. For example, xMin 80
            // on a 2400-pixel width gives an anchor of 0.0333.
            rt.anchorMin = new Vector2(r.xMin / Screen.width, r.yMin / Screen.height);
            rt.anchorMax = new Vector2(r.xMax / Screen.width, r.yMax / Screen.height);
            // Zero offsets put the edges exactly on the anchors.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The new rect stretches to fill its parent.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        static Text Label(Transform parent, Font font, int size, TextAnchor anchor,
                          Vector2 at, Vector2 offset)
        {
            var go = new GameObject("Texte", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // ancré au coin voulu : la taille ne doit pas dépendre du format d'écran
            rt.anchorMin = rt.anchorMax = at;
            // With anchor and pivot on the same point, the offset is measured from that corner.
            rt.pivot = at;
            rt.anchoredPosition = offset;
            // A fixed width of 900, and a height of 1.6 times the font size: size 26 gives 41.6.
            rt.sizeDelta = new Vector2(900, size * 1.6f);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Text does not catch raycasts, so labels on buttons leave the clicks to the button.
            t.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.6f);
            shadow.effectDistance = new Vector2(2, -2);
            return t;
        }

        /// <summary>Pastille cliquable avec libellé : la fonction est dite, pas devinée.</summary>
        static Text Button(Transform parent, Font font, UnityAction onClick)
        {
            var go = new GameObject("Bouton", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.20f, 0.13f, 0.27f, 0.88f);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            var colors = btn.colors;
            // Tints multiply the Image colour, so components above 1 brighten it on hover.
            colors.highlightedColor = new Color(1.15f, 1.10f, 1.20f);
            colors.pressedColor = new Color(0.8f, 0.75f, 0.85f);
            btn.colors = colors;
            btn.onClick.AddListener(onClick);

            // This layout group sizes the label to the button minus padding, replacing the
            // 900-wide size set by Label.
            var layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = 0;
            // With a minimum and preferred width of 0, a button's width comes only from its
            // flexible share.
            le.preferredWidth = 0;
            le.flexibleWidth = 1; // les libellés les plus longs ne doivent pas voler l'espace aux autres

            var label = Label(go.transform, font, 19, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), Vector2.zero);
            label.horizontalOverflow = HorizontalWrapMode.Wrap; // reste sur deux lignes au besoin, pas d'ellipse
            label.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks the text from 19 down to 12 before truncating it.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 12;
            label.resizeTextMaxSize = 19;
            return label;
        }
    }
}
