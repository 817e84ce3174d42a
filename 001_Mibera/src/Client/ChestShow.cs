/*
 * Plays a chest-opening sequence that combines a 3D chest in the world with a full-screen UI
 * layer. The chest drops and wobbles until a tap. It knocks three times, bursts open with an inner
 * glow, and then reveals each card one at a time, parking each in a row. Earned ecus are counted
 * up, and all cards end up laid out in a fan until OK is pressed. Create must run first: it builds
 * the hidden root, dim, prompt and flash, and Play shows that root and hides it again at the end.
 * WaitClick and the reveal steps share the _clicked flag, and in autoplay each wait ends on a
 * timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>얻은 카드를 보여 주는 상자</summary>
    /// <remarks>
    /// 상자가 무대 위에 놓이고 뚜껑이 열리고 카드가 안에서 솟아오른다.
    /// 카드는 한 장씩 나타나고, 누를 때마다 다음 장이 나온다.
    /// 마지막에는 얻은 에큐를 숫자가 올라가며 보여 주고, 모두 받은 카드를 늘어 놓는다.
    /// </remarks>
    public sealed class ChestShow : MonoBehaviour
    {
        /// <summary>
        /// Cost picks the rarity colour and label, the reveal order and the rare threshold (4 or
        /// more). Count is shown as ×N, and After/Need drive a progress bar only when Need is above
        /// zero.
        /// </summary>
        public sealed class CardView
        {
            public string Hero;
            public int Count, Cost;
            public int Before, After, Need;
            public bool Upgradable;
        }

        /// <summary>
        /// Maps a chest kind to its tint; Play falls back to Ui.Gold for any kind not listed here.
        /// </summary>
        static readonly Dictionary<string, Color> KindColor = new Dictionary<string, Color>
        {
            { "Wood",   Ui.Hex("#d39550") },
            { "Silver", Ui.Hex("#d7e1ef") },
            { "Gold",   Ui.Hex("#ffd84a") },
            { "Royal",  Ui.Hex("#b27bff") },
        };

        GameApp _app;
        RectTransform _root;
        Image _flash;
        Text _prompt;
        /// <summary>
        /// Cleared at the start of each WaitClick and set by a mouse, Space or Return press during
        /// it.
        /// </summary>
        bool _clicked;

        /// <summary>
        /// Children are added in order dim, prompt, flash, so the flash draws over the other two.
        /// Everything Play adds later draws above all three.
        /// </summary>
        public static ChestShow Create(Transform parent, GameApp app)
        {
            var root = Ui.Fill(Ui.Node(parent, "Coffre"));
            var show = root.gameObject.AddComponent<ChestShow>();
            show._app = app;
            show._root = root;

            var dim = Ui.Rect(root, "Voile", new Color(0.05f, 0.02f, 0.08f, 0.35f));
            Ui.Fill(dim.rectTransform);
            // The dim catches raycasts, so UI behind the chest screen cannot be clicked while it
            // is shown.
            dim.raycastTarget = true;

            show._prompt = Ui.Label(root, "", 34, Ui.Cream);
            Ui.At(show._prompt.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 90), new Vector2(1200, 50));

            show._flash = Ui.Rect(root, "Flash", new Color(1, 1, 1, 0));
            Ui.Fill(show._flash.rectTransform);

            root.gameObject.SetActive(false);
            return show;
        }

        /// <summary>상자 안쪽에서 빛 — 코인 팩의 코인 빛과 같은 울림이다.</summary>
        GameObject InnerGlow(Transform chest, Vector3 at, float size, Color color)
        {
            // SetParent with worldPositionStays keeps the glow at the given world point while
            // making it a child of the chest. It therefore moves with the chest and is destroyed
            // with it.
            var root = new GameObject("LueurCoffre");
            root.transform.SetParent(chest, true);
            root.transform.position = at;

            // Blends the chest tint 55% toward a pale warm yellow; the light, both quads and the
            // sparkles use this colour.
            var warm = Color.Lerp(color, new Color(1f, 0.92f, 0.65f), 0.55f);
            var add = Resources.Load<Material>("Materials/FxAdd");
            // Every quad gets its own Material copy of FxAdd with its own tint and alpha. Those
            // copies are freed by hand at the end of Play.
            GameObject Make(string name, Texture tex, float sc, float alpha, Vector3 offset)
            {
                var part = Fx.Quad(name); part.transform.SetParent(root.transform, false);
                part.transform.localPosition = offset; part.transform.localScale = Vector3.one * sc;
                var m = new Material(add);
                m.SetTexture("_BaseMap", tex);
                m.SetColor("_BaseColor", new Color(warm.r, warm.g, warm.b, alpha));
                m.SetFloat("_Intensity", 2.2f);
                part.GetComponent<MeshRenderer>().sharedMaterial = m;
                return part;
            }

            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = warm;
            light.range = size * 2.6f;
            light.intensity = 0f;                       // Shine에서 서서히 켜진다
            light.shadows = LightShadows.None;          // 그림자는 깔지 않는다

            var halo = Make("Halo", Fx.TexSoft, size * 1.5f, 0.85f, Vector3.zero);
            var rays = Make("Rayons", Fx.TexStreak, size * 1.2f, 0.55f, Vector3.up * size * 0.45f);
            // Overrides the uniform scale with a tall streak; at size 2 it is 1.8 wide and 3.6
            // high, lifted 0.9 above the halo.
            rays.transform.localScale = new Vector3(size * 0.9f, size * 1.8f, 1f);

            StartCoroutine(Shine(root, light, halo.transform, rays.transform, warm, size));
            return root;
        }

        /// <summary>
        /// Runs until the glow object is destroyed, which Unity's null check reports as null, so
        /// Destroy(chest) in Play ends it. breath swings between 0.88 and 1.12. Light intensity
        /// ramps from 0 to 9×breath over 0.25 s; at t = 0.125 it is about 4.5×breath.
        /// </summary>
        IEnumerator Shine(GameObject go, Light l, Transform halo, Transform rays, Color warm, float size)
        {
            float t = 0f, next = 0f;
            while (go != null)
            {
                t += Time.deltaTime;
                float breath = 1f + 0.12f * Mathf.Sin(t * 5f);
                l.intensity = Mathf.Min(1f, t / 0.25f) * 9f * breath;

                // 빛살은 언제나 카메라를 향하게
                var cam = _app.Rig.Cam;
                if (cam != null)
                {
                    // LookRotation along the camera-to-quad direction turns both quads to face the
                    // camera; the halo also pulses with breath here.
                    halo.rotation = rays.rotation = Quaternion.LookRotation(halo.position - cam.transform.position);
                    halo.localScale = Vector3.one * size * 1.5f * breath;
                }

                // Emits one sparkle roughly every 0.09 s, jittered within a quarter of size around
                // the glow centre.
                if (t >= next)
                {
                    next = t + 0.09f;
                    Fx.Sparkle(go.transform.position + UnityEngine.Random.insideUnitSphere * size * 0.25f, warm);
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------- 연출

        public IEnumerator Play(string kind, List<CardView> cards, int ecus)
        {
            // Moving the root to last sibling draws the chest screen above the other UI under the
            // same parent.
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();

            Color color = KindColor.TryGetValue(kind, out var c) ? c : Ui.Gold;
            // When no prefab exists for the kind, the Wood chest is loaded instead.
            var prefab = Resources.Load<GameObject>($"Chests/{kind}") ?? Resources.Load<GameObject>("Chests/Wood");
            var chest = Instantiate(prefab, _app.transform);
            // The lid is optional; every lid motion below is guarded on hinge and applied on top
            // of its closed rotation.
            var hinge = HeroRig.Find(chest.transform, "Hinge");
            var closed = hinge != null ? hinge.localRotation : Quaternion.identity;

            Vector3 spot = new Vector3(0f, 0f, 1f);
            float size = 2.0f;
            chest.transform.localScale = Vector3.one * size;

            var front = chest.transform.rotation;
            var facing = Quaternion.Euler(0f, -90f, 0f) * front;
            chest.transform.rotation = facing;

            _prompt.text = "";

            // 떨어진다
            float k = 0f;
            // Height is 5·(1−k²) over 0.42 s, so the fall speeds up; at k = 0.5 the chest is 3.75
            // above the spot. The line after the loop snaps it down because k overshoots 1.
            while (k < 1f)
            {
                chest.transform.position = spot + Vector3.up * (5f * (1f - k * k));
                yield return null;
                k += Time.deltaTime / 0.42f;
            }
            chest.transform.position = spot;
            Fx.Dust(spot, 1.6f);
            Fx.Ring(spot + Vector3.up * 0.03f, 3f, new Color(1f, 0.9f, 0.7f), 0.4f);
            _app.Rig.Shake(0.4f);
            Sfx.Play(Snd.ChestDrop);

            yield return Squash(chest.transform, size, 0.22f);

            _prompt.text = Loc.T("ui.chestTapOpen");

            // 흔들리며 기다린다 — "여는 중" 임을 몸짓에서 읽히게
            yield return WaitClick(() =>
            {
                // While waiting, the chest twitches ±1.2° in yaw at 18 rad/s. Its rotation is
                // reset to facing once the tap comes.
                chest.transform.rotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 18f) * 1.2f, 0f) * facing;
            });
            chest.transform.rotation = facing;
            _prompt.text = "";

            // 세 번 들먹인 뒤 연다
            for (int i = 0; i < 3; i++)
            {
                // The knocks grow: the lid lifts 10°, 19° and 28°, volume rises 0.7→1.0 and pitch
                // drops 1→0.84. Body bounce is 0.12·(1+i), and the pauses shorten from 0.18 to
                // 0.10 s.
                float lift = 10f + i * 9f;
                Sfx.Play(Snd.ChestKnock, 0.7f + i * 0.15f, 1f - i * 0.08f);
                Fx.Impact(spot + Vector3.up * size * 0.36f, Vector3.up, color, 0.3f + i * 0.25f);
                _app.Rig.Shake(0.12f + i * 0.08f);
                _app.Rig.Punch(0.15f + i * 0.08f);

                for (float a = 0f; a < 1f; a += Time.deltaTime / 0.22f)
                {
                    if (hinge != null) hinge.localRotation = closed *
                        Quaternion.AngleAxis(lift * Mathf.Sin(a * Mathf.PI), Vector3.up);
                    chest.transform.position = spot + Vector3.up * 0.12f * Mathf.Sin(a * Mathf.PI) * (1 + i);
                    yield return null;
                }
                yield return new WaitForSeconds(0.18f - i * 0.04f);
            }

            // ----- 열린다

            Sfx.Play(Snd.ChestBurst, 1f, 1f);
            _app.Rig.Shake(0.7f);
            _app.Rig.Punch(0.5f);
            Fx.GroundSlam(spot, 1.1f, color);
            for (int i = 0; i < 4; i++)
                Fx.Heal(spot + Vector3.up * (0.4f + i * 0.35f), Color.Lerp(color, Color.white, 0.4f));
            StartCoroutine(Flash(0.5f));
            // The glow sits 0.42·size above the floor spot, which is 0.84 units at size 2.
            var glow = InnerGlow(chest.transform, spot + Vector3.up * size * 0.42f, size, color);

            k = 0f;
            while (k < 1f)
            {
                // 뒤로 젖혔다가 도로 — 덜컹한 느낌
                float ang = 115f * (1f - Mathf.Exp(-7f * k) * Mathf.Cos(10f * k));
                if (hinge != null) hinge.localRotation = closed * Quaternion.AngleAxis(ang, Vector3.up);
                yield return null;
                k += Time.deltaTime / 0.5f;
            }

            // ----- 카드 하나씩

            var shown = new List<GameObject>();
            // Cards go out cheapest first, so the rarest come last. Each reveal finishes,
            // including its tap, before the next starts, and each appends its face to shown.
            foreach (var card in cards.OrderBy(x => x.Cost))
                yield return Card(card, spot + Vector3.up * size * 0.5f, shown);

            // ----- 에큐

            if (ecus > 0)
            {
                var row = Ui.Node(_root, "Ecus");
                Ui.At(row, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 60), new Vector2(600, 140));
                Ui.At(Ui.Icon(row, "ecu", 110).rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(80, 0), new Vector2(110, 110));
                var amount = Ui.Label(row, "", 64, Ui.Gold, TextAnchor.MiddleLeft);
                Ui.At(amount.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(210, 0), new Vector2(380, 100));

                // 숫자가 올라간다 — 받았다는 말보다 세어지는 모습이 먼저 보인다
                int target = ecus;
                // The step is target/20, at least 1. For 7 ecus it shows every value from 0 to 7;
                // for 250 it steps by 12 up to 240, and the line after the loop shows the exact
                // 250. Coin pitch rises from 1 to 1.4.
                for (int v = 0; v <= target; v += Mathf.Max(1, target / 20))
                {
                    amount.text = Loc.T("ui.chestEcus", "n", v);
                    Sfx.Play(Snd.Coin, 0.6f, 1f + ((float)v / Mathf.Max(1, target)) * 0.4f);
                    yield return new WaitForSeconds(0.04f);
                }
                amount.text = Loc.T("ui.chestEcus", "n", target);

                _prompt.text = Loc.T("ui.chestTap");
                yield return WaitClick(null);
                Destroy(row.gameObject);
            }
            _prompt.text = "";

            // 카드마다 붙은 집계는 요약 한 장으로 묶고, 카드는 치운다
            foreach (var s in shown) Destroy(s);
            var sum = Ui.Node(_root, "Recapitulatif");
            Ui.At(sum, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(1600, 360));
            int n = cards.Count, index = 0;
            foreach (var card in cards.OrderBy(x => x.Cost))
            {
                var face = CardFace(sum, card, 0.62f);
                // This centres the fan on zero: 3 cards get offsets −1, 0, 1 and 4 cards get −1.5
                // to 1.5. Each card is shifted 190 per step, dropped 14 per step from the middle
                // and tilted −4° per step.
                float off = index - (n - 1) * 0.5f;
                Ui.At(face, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(off * 190, -Mathf.Abs(off) * 14f), face.sizeDelta);
                face.localRotation = Quaternion.Euler(0f, 0f, -off * 4f);
                index++;
            }

            bool done = false;
            var ok = Ui.Button(_root, Loc.T("ui.chestOk"), Look.Yellow, () => done = true);
            Ui.At(ok.Rect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 140), new Vector2(300, 84));

            // In autoplay the summary closes by itself after 2 s; otherwise only the OK button
            // ends the wait.
            float auto = _app.Autoplay ? Time.time + 2f : float.MaxValue;
            while (!done && Time.time < auto) yield return null;

            Destroy(ok.Rect.gameObject);
            Destroy(sum.gameObject);
            // The glow's quads have material instances of their own.
            foreach (var r in glow.transform.GetComponentsInChildren<MeshRenderer>(true)) Destroy(r.sharedMaterial);
            Destroy(chest);
            // Hiding the root, rather than destroying it, lets the same ChestShow run Play again.
            _root.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------ 카드 하나

        IEnumerator Card(CardView card, Vector3 from, List<GameObject> shown)
        {
            // A rare card first lights a ring on the floor under the chest, then pauses 0.45 s
            // before the card appears.
            bool rare = card.Cost >= 4;
            Color rarity = Ui.CostColor(card.Cost);

            // 특별한 카드는 바닥의 빛부터 켜진다
            if (rare)
            {
                Fx.Ring(new Vector3(0f, 0.05f, 1f), 3.5f, rarity, 0.6f);
                yield return new WaitForSeconds(0.45f);
            }

            var face = CardFace(_root, card, 1f);

            // 상자 위치에서 가운데로
            var onScreen = _app.Rig.Cam.WorldToScreenPoint(from);
            var rt = (RectTransform)_root.parent;
            float invScale = rt.rect.height / Screen.height;
            // Converts the chest's screen pixel to centre-anchored canvas units by scaling with
            // canvas height over screen height. For a 1080-high canvas on a 1080-pixel screen, the
            // centre pixel (960, 540) maps to (0, 0).
            Vector2 start = new Vector2(onScreen.x, onScreen.y) * invScale - new Vector2(rt.rect.width, rt.rect.height) * 0.5f;
            face.anchorMin = face.anchorMax = new Vector2(0.5f, 0.5f);

            Sfx.Play(rare ? Snd.CardRare : Snd.CardReveal, 1f);
            Fx.Impact(from, Vector3.up, rarity, rare ? 1.2f : 0.6f);

            float k = 0f;
            while (k < 1f)
            {
                // Ease-out cubic: at k = 0.5, e = 0.875. The card grows from 0.15 to 1 with a 12%
                // mid-flight bump and untwists from 25° over 0.38 s. It is then snapped exactly.
                float e = 1f - Mathf.Pow(1f - k, 3f);
                face.anchoredPosition = Vector2.Lerp(start, new Vector2(0f, 40f), e);
                float s = Mathf.Lerp(0.15f, 1f, e) * (1f + 0.12f * Mathf.Sin(k * Mathf.PI));
                face.localScale = new Vector3(s, s, 1f);
                face.localRotation = Quaternion.Euler(0f, 0f, (1f - e) * 25f);
                yield return null;
                k += Time.deltaTime / 0.38f;
            }
            face.anchoredPosition = new Vector2(0f, 40f);
            face.localScale = Vector3.one;
            face.localRotation = Quaternion.identity;

            _prompt.text = Loc.T("ui.chestTap");
            yield return WaitClick(null);
            _prompt.text = "";

            // 뒤로 물러나 늘어선 줄에 놓인다
            Vector2 end = new Vector2(-700f + shown.Count * 90f, -380f);
            k = 0f;
            while (k < 1f)
            {
                face.anchoredPosition = Vector2.Lerp(new Vector2(0f, 40f), end, k);
                float s = Mathf.Lerp(1f, 0.32f, k);
                face.localScale = new Vector3(s, s, 1f);
                yield return null;
                k += Time.deltaTime / 0.22f;
            }
            // The face is added only after its move, so shown.Count is always the next free slot.
            shown.Add(face.gameObject);
        }

        /// <summary>카드 한 장</summary>
        RectTransform CardFace(RectTransform parent, CardView card, float scale)
        {
            Color rarity = Ui.CostColor(card.Cost);
            // The base is plum tinted 45% toward the rarity colour. At scale 0.62, as in the
            // summary, the card is 186 × 272.8.
            var face = Ui.Panel(parent, "Carte", Color.Lerp(Ui.Plum, rarity, 0.45f), true).rectTransform;
            face.sizeDelta = new Vector2(300, 440) * scale;

            var border = Ui.Rect(face, "Rarete", rarity, Ui.Frame());
            border.type = Image.Type.Sliced; Ui.Fill(border.rectTransform, -4);

            var portrait = Ui.Rect(face, "Portrait", Color.white, Ui.Portrait(card.Hero));
            Ui.At(portrait.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -14 * scale), new Vector2(260, 260) * scale);
            portrait.preserveAspect = true;

            // Every offset, size and font size is multiplied by scale, so the layout keeps its
            // proportions at any card size.
            var name = Ui.Label(face, Loc.Name(card.Hero), Mathf.RoundToInt(34 * scale), Ui.Cream);
            Ui.At(name.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 112 * scale), new Vector2(280, 46) * scale);
            Ui.Fit(name, 10);

            var rank = Ui.Label(face, Loc.T($"rarity.{card.Cost}"), Mathf.RoundToInt(24 * scale), rarity);
            Ui.At(rank.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0, 76 * scale), new Vector2(280, 34) * scale);

            var amount = Ui.Label(face, $"×{card.Count}", Mathf.RoundToInt(56 * scale), Ui.Gold);
            Ui.At(amount.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-10 * scale, -8 * scale), new Vector2(130, 70) * scale);
            amount.alignment = TextAnchor.UpperRight;

            // 업그레이드 진행도
            if (card.Need > 0)
            {
                // The bar turns green once After reaches Need, and its fill is After/Need; for
                // example, 7 of 10 gives 0.7.
                var bar = Ui.Bar(face, card.After >= card.Need ? Ui.Green : Ui.Blue, out var barRt);
                Ui.At(barRt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2(0, 24 * scale), new Vector2(260, 34) * scale);
                Ui.SetBar(bar, (float)card.After / card.Need);
                Ui.Fill(Ui.Label(barRt, Loc.T("ui.cards", "a", card.After, "b", card.Need),
                    Mathf.RoundToInt(20 * scale), Ui.Cream).rectTransform);
            }

            if (card.Upgradable)
            {
                var badge = Ui.Panel(face, "Ameliorable", Ui.Green, false);
                // The badge's vertical anchor is the top edge and its pivot is at its middle, so
                // it straddles the top border of the card.
                Ui.At(badge.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                    new Vector2(0, -6 * scale), new Vector2(240, 44) * scale);
                Ui.Fill(Ui.Label(badge.transform, Loc.T("ui.chestUpgradable"),
                    Mathf.RoundToInt(22 * scale), Color.white).rectTransform);
            }
            return face;
        }

        // ------------------------------------------------------------ 공용

        IEnumerator WaitClick(Action idle)
        {
            _clicked = false;
            // In autoplay the wait ends after 0.9 s without input.
            float auto = _app.Autoplay ? Time.time + 0.9f : float.MaxValue;
            yield return null;                       // 방금 누른 그 입력이 곧바로 넘기지 않게
            while (!_clicked && Time.time < auto)
            {
                if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
                    _clicked = true;
                // The idle action runs once per frame for as long as the wait lasts; Play uses it
                // for the wobble.
                idle?.Invoke();
                yield return null;
            }
        }

        /// <summary>
        /// Squash and stretch keep the volume: y is scaled by a, and x and z by 1/√a. At k = 0.5, a
        /// = 0.89, so at size 2 the chest is 1.78 tall and about 2.12 wide. The scale is restored
        /// exactly at the end.
        /// </summary>
        IEnumerator Squash(Transform t, float size, float duration)
        {
            float k = 0f;
            while (k < 1f)
            {
                float a = 1f - 0.22f * Mathf.Sin(k * Mathf.PI) * (1f - k);
                t.localScale = new Vector3(size / Mathf.Sqrt(a), size * a, size / Mathf.Sqrt(a));
                yield return null;
                k += Time.deltaTime / duration;
            }
            t.localScale = Vector3.one * size;
        }

        IEnumerator Flash(float alpha)
        {
            // The white overlay starts at the given alpha and fades linearly to zero over 0.22 s.
            // It is then cleared.
            for (float k = 0f; k < 1f; k += Time.deltaTime / 0.22f)
            {
                _flash.color = new Color(1f, 1f, 1f, alpha * (1f - k));
                yield return null;
            }
            _flash.color = new Color(1f, 1f, 1f, 0f);
        }
    }
}
