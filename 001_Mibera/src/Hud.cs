using System.Collections.Generic;
using Mibera.Client;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera
{
    /// <summary>Surcouche écran du plateau 3D : une barre au-dessus de chaque unité suivie
    /// (PV, bouclier, mana, étoiles), replacée par la caméra à chaque image, et les nombres
    /// du combat qui montent et s'effacent.</summary>
    public sealed class Hud : MonoBehaviour
    {
        const float PopLife = 0.9f;

        sealed class Bar
        {
            public RectTransform Root, Hp, Shield, Mana;
            public Image[] Stars;
        }

        sealed class Popup
        {
            public Text Text;
            public Vector3 World;
            public Color Color;
            public float Age;
        }

        readonly Dictionary<UnitView, Bar> _bars = new Dictionary<UnitView, Bar>();
        readonly List<Popup> _pops = new List<Popup>();
        readonly List<UnitView> _gone = new List<UnitView>();
        Camera _cam;
        RectTransform _root;

        public static Hud Create(Canvas canvas, Camera cam)
        {
            var rt = Ui.Node(canvas.transform, "Hud");
            Ui.Fill(rt, 0);
            var hud = rt.gameObject.AddComponent<Hud>();
            hud._cam = cam;
            hud._root = rt;
            return hud;
        }

        public void Track(UnitView v)
        {
            if (v == null || _bars.ContainsKey(v)) return;
            var b = new Bar();
            b.Root = Ui.Node(_root, "Barre " + v.HeroId + "#" + v.Id);
            Ui.At(b.Root, Vector2.zero, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(96, 24));
            b.Hp = Ui.Bar(b.Root, v.Mine ? Ui.Green : Ui.Red, out var hp);
            hp.name = "PV";
            Ui.At(hp, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(96, 14));
            // Le bouclier prolonge les PV dans la même barre, sur la part qu'il couvre.
            b.Shield = Ui.Rect(hp, "Bouclier", new Color(0.92f, 0.92f, 0.96f)).rectTransform;
            b.Mana = Ui.Bar(b.Root, Ui.Blue, out var mana);
            mana.name = "Mana";
            Ui.At(mana, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 2), new Vector2(96, 8));
            b.Stars = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                b.Stars[i] = Ui.Rect(b.Root, "Etoile", Ui.Gold, Ui.Circle());
                Ui.At(b.Stars[i].rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), new Vector2((i - 1) * 14, 2), new Vector2(11, 11));
            }
            _bars[v] = b;
        }

        public void Untrack(UnitView v)
        {
            // La clé d'une vue détruite se retrouve encore : la référence est la même.
            if (!_bars.TryGetValue(v, out var b)) return;
            Destroy(b.Root.gameObject);
            _bars.Remove(v);
        }

        public void Pop(Vector3 world, string text, Color color, float scale)
        {
            var t = Ui.Label(_root, text, Mathf.RoundToInt(34 * scale), color, TextAnchor.MiddleCenter, true, true);
            Ui.At(t.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320, 60));
            var p = new Popup { Text = t, World = world, Color = color };
            _pops.Add(p);
            Place(p.Text.rectTransform, world);
        }

        public void Clear()
        {
            foreach (var b in _bars.Values) Destroy(b.Root.gameObject);
            _bars.Clear();
            foreach (var p in _pops) Destroy(p.Text.gameObject);
            _pops.Clear();
        }

        void LateUpdate()
        {
            foreach (var kv in _bars)
            {
                var v = kv.Key;
                var b = kv.Value;
                if (v == null) { _gone.Add(v); continue; }
                bool on = v.ShowBar && v.Alive && v.gameObject.activeInHierarchy
                    && Place(b.Root, v.Chest + Vector3.up * (0.7f * v.transform.localScale.y));
                b.Root.gameObject.SetActive(on);
                if (!on) continue;
                // Bouclier compris, la barre s'étend sur le plus grand de MaxHp et PV + bouclier.
                float total = Mathf.Max(1f, Mathf.Max(v.MaxHp, v.Hp + v.Shield));
                float hp = Mathf.Max(0, v.Hp) / total;
                Ui.SetBar(b.Hp, hp);
                b.Shield.anchorMin = new Vector2(hp, 0f);
                b.Shield.anchorMax = new Vector2(hp + Mathf.Max(0, v.Shield) / total, 1f);
                b.Shield.offsetMin = b.Shield.offsetMax = Vector2.zero;
                b.Shield.gameObject.SetActive(v.Shield > 0);
                Ui.SetBar(b.Mana, v.MaxMana > 0 ? (float)v.Mana / v.MaxMana : 0f);
                for (int i = 0; i < 3; i++) b.Stars[i].gameObject.SetActive(i < v.Stars);
            }
            // Une vue détruite sans Untrack perd sa barre ici.
            foreach (var v in _gone) Untrack(v);
            _gone.Clear();

            for (int i = _pops.Count - 1; i >= 0; i--)
            {
                var p = _pops[i];
                p.Age += Time.deltaTime;
                if (p.Age >= PopLife) { Destroy(p.Text.gameObject); _pops.RemoveAt(i); continue; }
                float k = p.Age / PopLife;
                // Monte vite puis ralentit ; s'efface sur la seconde moitié.
                Place(p.Text.rectTransform, p.World + Vector3.up * (0.8f * k * (2f - k)));
                p.Text.color = new Color(p.Color.r, p.Color.g, p.Color.b, p.Color.a * Mathf.Clamp01(2f - 2f * k));
            }
        }

        /// <summary>Pose un élément sur le point écran d'une position monde ; faux derrière la caméra.</summary>
        bool Place(RectTransform rt, Vector3 world)
        {
            if (_cam == null) return false;
            var sp = _cam.WorldToScreenPoint(world);
            if (sp.z <= 0f) return false;
            // Pixels écran vers unités du canevas, comme ChestShow.
            float inv = _root.rect.height / Screen.height;
            rt.anchoredPosition = new Vector2(sp.x, sp.y) * inv;
            return true;
        }
    }
}
