/*
 * Plays the opening of a fight. A component created by Play flies the camera from a raised,
 * rotated orbit down to the rig's goal pose, drops the units in with staggered delays, and slides
 * name plates, a VS label, the stage title and a fight banner across a full-screen UI layer. Play
 * holds the director's start for the intro's length and launches the Run coroutine. Run owns the
 * camera override, the UI and the unit health bars until it ends. A key or click sets _skip, which
 * ends the loop, cancels pending entrance effects and makes the units appear at once. At the end
 * Run restores the camera, destroys the UI, calls done and destroys its own object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>
    /// La caméra pique de l'écran de matchmaking vers le combat en 3.6 s.
    /// Le combat démarre au même moment : la transition a un coût réel, pas un faux écran.
    /// </summary>
    public sealed class CombatIntro : MonoBehaviour
    {
        /// <summary>
        /// Total intro length in seconds. Play and Run pass Duration + 0.05 to HoldStart, and the
        /// fight banner's timing is counted back from this value.
        /// </summary>
        public const float Duration = 3.6f;

        CameraRig _rig;
        BattleDirector _director;
        RectTransform _ui;
        /// <summary>
        /// Set by any key or a left click. It is read by the loop condition, by Entrance and by the
        /// cleanup after the loop.
        /// </summary>
        bool _skip;
        /// <summary>
        /// Camera flight length. From 2.2 s until Duration the camera sits exactly on the goal pose
        /// while the UI finishes.
        /// </summary>
        const float CameraTime = 2.2f;
        /// <summary>
        /// Team colours: Mine is the player's side and Theirs the opponent's. The plates, pulses
        /// and entrance effects all use them.
        /// </summary>
        static readonly Color Mine = new Color(0.45f, 0.75f, 1f), Theirs = new Color(1f, 0.42f, 0.38f);

        /// <summary>
        /// The intro object is parented to host and its coroutine runs on the new component, so
        /// host must be live. The returned component needs no further calls.
        /// </summary>
        public static CombatIntro Play(MonoBehaviour host, CameraRig rig, BattleDirector director,
            Transform canvasRoot, string me, string them, string stage, Action done)
        {
            var go = new GameObject("IntroCombat");
            go.transform.SetParent(host.transform, false);
            var intro = go.AddComponent<CombatIntro>();
            intro._rig = rig;
            intro._director = director;
            // L'agenda du combat démarre maintenant : quand la planification reprendra,
            // la caméra aura atteint exactement la vue de jeu.
            director.HoldStart(Duration + 0.05f);
            intro.StartCoroutine(intro.Run(canvasRoot, me, them, stage, done));
            return intro;
        }

        IEnumerator Run(Transform canvasRoot, string me, string them, string stage, Action done)
        {
            _rig.CurrentMode = CameraRig.Mode.Match;
            _rig.Goal(out var endPos, out var endRot);
            var lookVector = endRot * Vector3.forward;
            // Finds where the goal view's forward ray meets the ground plane y = 0. For example,
            // endPos.y = 10 and lookVector.y = -0.5 give a step of 20, so focus.y = 10 - 0.5 * 20
            // = 0. The divisor is capped at -0.01 so a level or upward view neither divides by
            // zero nor flips the step's sign.
            var focus = endPos + lookVector * (-endPos.y / Mathf.Min(-0.01f, lookVector.y));
            // Apparition aérienne : les armées tombent sur leurs cases et l'ultime coup
            // fait trembler le plateau — l'intro montre le combat, elle ne le devine pas.
            var offset = endPos - focus;
            var dist = offset.magnitude;
            var az = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // Splits the goal offset into an azimuth measured from +z in the xz plane and an
            // elevation above that plane. For offset (0, 10, -10): dist ≈ 14.14, az = 180° and el
            // = 45°.
            var el = Mathf.Asin(offset.y / dist) * Mathf.Rad2Deg;
            var center = Vector3.zero;
            var units = _director.Units.Where(u => u != null).ToList();
            foreach (var u in units) u.ShowBar = false;   // pas de flicker des barres avant le showcase
            foreach (var u in units)
            {
                // The entrance delay grows with distance from the board origin. A unit at the
                // origin appears after 0.6 s; one 9 units away appears after 0.6 + 1.35 = 1.95 s.
                var d = 0.6f + Vector3.Distance(center, u.transform.position) * 1.35f / 9f;
                u.Appear(d);
                StartCoroutine(Entrance(u, d));
            }

            BuildCards(canvasRoot, me, them, stage, out var left, out var right, out var vs,
                out var title, out var fight);

            // Laisse trois frames à l'agencement avant la première position calculée via la caméra.
            for (var i = 0; i < 3; i++) yield return null;
            // Issued again once the three layout frames have passed, with the same length as in
            // Play.
            _director.HoldStart(Duration + 0.05f);
            var reduced = Accessibility.ReduceMotion;
            Sfx.Play(Snd.Ready, 0.8f);
            // With reduced motion, the override stays off and the rig snaps straight to its pose.
            // The loop also drops pulses, sparkles, the shake and the slide-ins.
            _rig.Override = !reduced;
            if (reduced) _rig.Snap();

            // Advances by frame time, so the number of iterations depends on frame rate. A skip
            // set inside the body only stops the loop at the next test.
            for (var t = 0f; t < Duration && !_skip; t += Time.deltaTime)
            {
                if (Input.anyKeyDown || Input.GetMouseButtonDown(0)) _skip = true;
                var u = Mathf.Clamp01(t / CameraTime);
                // Smootherstep, 6u⁵ − 15u⁴ + 10u³, which starts and ends with zero speed. u = 0.25
                // gives about 0.104, and u = 0.5 gives 0.5.
                var e = u * u * u * (u * (u * 6 - 15) + 10);
                var a = Mathf.LerpAngle(az + 60f, az, e);        // traverse la face du plateau
                var elevation = Mathf.Lerp(Mathf.Min(70f, el + 18f), el, e);
                var distance = Mathf.Lerp(dist * 1.3f, dist, e);
                var fp = Vector3.Lerp(center, focus, e);
                // Rebuilds a direction from azimuth and elevation, inverting the Atan2/Asin split
                // above. At e = 1 the position is focus + offset, which equals endPos.
                var dir = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * Mathf.Cos(elevation * Mathf.Deg2Rad),
                    Mathf.Sin(elevation * Mathf.Deg2Rad), Mathf.Cos(a * Mathf.Deg2Rad) * Mathf.Cos(elevation * Mathf.Deg2Rad));
                _rig.OverridePos = fp + dir * distance;
                var look = Quaternion.LookRotation(fp - _rig.OverridePos, Vector3.up);
                // Weighting by e⁴ keeps the camera aimed at the moving focus for most of the
                // flight and blends to the goal rotation only late. For example, e = 0.5 gives a
                // weight of 0.0625.
                _rig.OverrideRot = Quaternion.Slerp(look, endRot, Mathf.Pow(e, 4));
                // After the flight time, pins the exact goal pose so no float drift remains.
                if (u >= 1f) { _rig.OverridePos = endPos; _rig.OverrideRot = endRot; }
                if (!reduced)
                {
                    // Three rings fire at 0.20, 0.55 and 0.90 s, growing in size. Pulse fires each
                    // one only once.
                    Pulse(t, 0.20f, 7, new Color(1, 0.85f, 0.45f));
                    Pulse(t, 0.55f, 11, Mine);
                    Pulse(t, 0.90f, 15, Theirs);
                }
                // Les plaques entrent par les côtés puis repartent
                // — 2D par-dessus, jamais d'occlusion.
                var inX = reduced ? 1f : Ease(Mathf.Clamp01((t - 0.3f) / 0.5f));
                // inX slides the plates in between 0.3 and 0.8 s. outX then pushes them a further
                // 1000 units out between 2.55 and 2.9 s, so the left plate goes -1300 → -330 →
                // -1330.
                var outX = reduced
                    ? (t >= 2.55f ? 1f : 0f)
                    : Mathf.Clamp01((t - 2.55f) / 0.35f);
                left.anchoredPosition = new Vector2(Mathf.Lerp(-1300f, -330f, inX) - outX * 1000f, 0);
                right.anchoredPosition = new Vector2(Mathf.Lerp(1300f, 330f, inX) + outX * 1000f, 0);
                var vIn = reduced ? 1f : Mathf.Clamp01((t - 0.75f) / 0.25f);
                // VS drops from 2.4× to 1× scale while fading in between 0.75 and 1.0 s. It then
                // shrinks to nothing as outX grows.
                vs.transform.localScale = Vector3.one * (vIn < 1 ? Mathf.Lerp(2.4f, 1f, vIn) : 1f) * (1f - outX);
                vs.color = new Color(vs.color.r, vs.color.g, vs.color.b, vIn);
                // Étincelles dorées autour du centre du plateau.
                if (!reduced && UnityEngine.Random.value < Time.deltaTime * 40)
                {
                    // The guard passes with probability deltaTime × 40 per frame, which gives
                    // about 40 sparkles a second while frames are shorter than 1/40 s. Each
                    // sparkle lands within 4.5 units of the origin, at height 0.2.
                    var r = UnityEngine.Random.insideUnitCircle * 4.5f;
                    Fx.Sparkle(new Vector3(r.x, 0.2f, r.y),
                        Color.Lerp(new Color(1, 0.85f, 0.45f), Color.white, UnityEngine.Random.value * 0.4f));
                }
                // The title fades in over 0.45–0.85 s and fades out with the plates.
                title.color = new Color(1, 1, 1, Mathf.Clamp01((t - 0.45f) / 0.4f) * (1f - outX));

                // fIn runs from 0 to 1 over the last 0.8 s, that is 2.8–3.6 s. The banner stays
                // opaque until fIn = 0.7 (about 3.36 s), then fades to zero. Its scale pops from
                // 0.5 to 1.15 in the first 0.2 s, then settles to 1.
                var fIn = Mathf.Clamp01((t - (Duration - 0.8f)) / 0.8f);
                fight.color = new Color(fight.color.r, fight.color.g, fight.color.b,
                    fIn <= 0f ? 0f : fIn < 0.7f ? 1f : 1f - (fIn - 0.7f) / 0.3f);
                fight.transform.localScale = reduced ? Vector3.one :
                    Vector3.one * (fIn < 0.25f ? Mathf.Lerp(0.5f, 1.15f, fIn / 0.25f) :
                                                 Mathf.Lerp(1.15f, 1f, (fIn - 0.25f) / 0.75f));
                // True only on the frame where t first crosses 2.8 s, so the heavy hit and the
                // shake happen once.
                if (t - Time.deltaTime < Duration - 0.8f && t >= Duration - 0.8f)
                {
                    Sfx.Play(Snd.HitHeavy, 0.8f);
                    if (!reduced) { _rig.Shake(0.2f); _rig.Punch(0.3f); }
                }
                yield return null;
            }

            foreach (var u in units) if (u != null) u.ShowBar = true;
            // A skip leaves units mid-drop, so they are finished with a zero delay and the start
            // hold is cut to 0.15 s.
            if (_skip) { foreach (var u in units) if (u != null) u.Appear(0f); _director.HoldStart(0.15f); }
            _rig.Override = false;
            _rig.Snap();
            if (_ui != null) Destroy(_ui.gameObject);
            // done runs before this object is destroyed. Destroy takes effect at the end of the
            // frame, so the coroutine still reaches its last line.
            done?.Invoke();
            Destroy(gameObject);
        }

        /// <summary>
        /// Holds the trigger times already fired. The keys are the constant times passed from the
        /// loop, so exact float equality matches them.
        /// </summary>
        readonly HashSet<float> _pulsed = new HashSet<float>();
        void Pulse(float t, float at, float size, Color c)
        {
            if (t < at || _pulsed.Contains(at)) return;
            _pulsed.Add(at);
            // The at < 0.3 test lets only the 0.20 s pulse add the beam and impact.
            Fx.BigRing(Vector3.zero, c, size, 0.7f);
            // Les coups 2 et 3 restent au niveau du sol.
            if (at < 0.3f) { Fx.Beam(Vector3.zero, c, 2.2f, 6f, 0.5f); Fx.Impact(Vector3.up * 0.4f, Vector3.up, c, 1.2f); }
        }

        /// <summary>Trombe + poussière + onde à l'arrivée de chaque unité.</summary>
        IEnumerator Entrance(UnitView u, float delay)
        {
            // Runs as its own coroutine per unit, so the effects fire when that unit's delay ends.
            // A skip or a null unit drops them.
            yield return new WaitForSeconds(delay);
            if (u == null || _skip) yield break;
            var c = u.Mine ? Mine : Theirs;
            Fx.Beam(u.transform.position, c, 0.9f, 3.4f, 0.55f);
            Fx.BigRing(u.transform.position, c, 1.6f, 0.45f);
            Fx.Dust(u.transform.position, 0.8f);
        }

        /// <summary>
        /// A cubic-plus-quadratic curve in x − 1, with 0 at x = 0 and 1 at x = 1. It rises above 1
        /// inside the range: x = 0.5 gives 1 − 0.325 + 0.4 = 1.075.
        /// </summary>
        static float Ease(float x) => 1f + (1.6f + 1) * Mathf.Pow(x - 1, 3) + 1.6f * Mathf.Pow(x - 1, 2);

        void BuildCards(Transform root, string me, string them, string stage,
            out RectTransform left, out RectTransform right, out Text vs, out Text title, out Text fight)
        {
            _ui = Ui.Node(root, "IntroCombatUi");
            Ui.Fill(_ui, 0);
            // Moving the layer to the last sibling makes it draw over the rest of the canvas.
            _ui.SetAsLastSibling();
            left = Plate(me, Mine, out var ltxt); ltxt.text = me;
            right = Plate(them, Theirs, out var rtxt); rtxt.text = them;
            vs = Ui.Label(_ui, "VS", 110, Ui.Gold, TextAnchor.MiddleCenter, true, true);
            Ui.At(vs.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(240, 140));
            title = Ui.Label(_ui, stage, 34, Color.white, TextAnchor.MiddleCenter, true, true);
            Ui.At(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 120), new Vector2(900, 50));
            fight = Ui.Label(_ui, Loc.T("ui.fight"), 120, Ui.Gold, TextAnchor.MiddleCenter, true, true);
            Ui.At(fight.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400, 170));
            Ui.Fit(fight, 50);
            // The banner starts fully transparent; the loop sets its alpha from fIn.
            fight.color = new Color(Ui.Gold.r, Ui.Gold.g, Ui.Gold.b, 0f);
            // The plates start off screen at ±1300, the loop's starting value, so nothing jumps
            // during the layout frames.
            left.anchoredPosition = new Vector2(-1300f, 0);
            right.anchoredPosition = new Vector2(1300f, 0);
        }

        RectTransform Plate(string name, Color color, out Text label)
        {
            // The panel tint is the team colour scaled to 35% red and green and 45% blue, at 0.94
            // alpha.
            var plate = Ui.Panel(_ui, name, new Color(color.r * 0.35f, color.g * 0.35f, color.b * 0.45f, 0.94f), true);
            Ui.At(plate.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(560, 120));
            var accent = Ui.Rect(plate.transform, "Liseré", color);
            Ui.At(accent.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 6), new Vector2(0, 8));
            // The anchors span the bottom edge. sizeDelta.x = -24 therefore makes the strip 24
            // units shorter than the plate, 12 per side, and 8 tall.
            accent.rectTransform.anchorMin = new Vector2(0, 0); accent.rectTransform.anchorMax = new Vector2(1, 0);
            accent.rectTransform.sizeDelta = new Vector2(-24, 8);
            label = Ui.Label(plate.transform, name, 46, Color.white, TextAnchor.MiddleCenter, true);
            Ui.Fill(label.rectTransform, 16);
            Ui.Fit(label, 22);
            return plate.rectTransform;
        }
    }
}
