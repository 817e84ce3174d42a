using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mibera
{
    /// <summary>
    /// Une seule caméra, quatre cadrages nets.
    ///
    ///   Board  — vue plateau pleine largeur. Tablier entier garanti quel que
    ///            soit le format d'écran.
    ///   Hero   — par-dessus l'épaule du joueur, un peu en retrait.
    ///   Match  — cadrage de rencontre. Calculé : les lignes de sol proche et
    ///            lointaine sont ramenées aux hauteurs d'écran visées.
    ///   Lobby  — vue perchée sur l'autel.
    /// </summary>
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Target tests Hero, Match and Lobby in turn. Board, and Hero with no Follow, fall through
        /// to the full-board framing.
        /// </summary>
        public enum Mode { Board, Hero, Match, Lobby }
        public Mode CurrentMode;
        public Transform Follow;

        Camera _cam;
        public Camera Cam => _cam;

        // Cadrage Match : lignes de sol proche et lointaine (Z) et hauteur
        // relative d'écran visée pour chacune.
        public float MatchNear = -5.8f;
        public float MatchFar = 4.35f;
        public float MatchNearY = 0.285f;
        public float MatchFarY = 0.88f;

        float _trauma;
        float _punch;
        Vector3 _pos;
        Quaternion _rot;
        float _seed;
        public bool Override;
        public Vector3 OverridePos;
        public Quaternion OverrideRot = Quaternion.identity;

        /// <summary>
        /// Gives the current mode's framing without smoothing, punch or shake.
        /// </summary>
        public void Goal(out Vector3 pos, out Quaternion rot) => Target(out pos, out rot);

        public static CameraRig Create(Transform parent)
        {
            var go = new GameObject("Caméra");
            go.transform.SetParent(parent, false);
            go.tag = "MainCamera";
            var cam = go.AddComponent<Camera>();
            cam.fieldOfView = 32f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 60f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.11f, 0.22f);
            go.AddComponent<AudioListener>();
            var rig = go.AddComponent<CameraRig>();
            rig._cam = cam;
            // A random offset into the noise field, so separate rigs never shake in step.
            rig._seed = UnityEngine.Random.value * 100f;
            // Starts at the goal framing, so the first LateUpdate has nothing to smooth toward.
            rig.Snap();
            return rig;
        }

        /// <summary>Choc sec — grand format.</summary>
        public void Shake(float amount)
        {
            // Reduced motion blocks new shake only. Punch still applies, and trauma already queued
            // still drains.
            if (Accessibility.ReduceMotion) return;
            // Trauma stacks but stays in [0,1]. The shake scales with its square, so 0.5 gives a
            // quarter of full amplitude.
            _trauma = Mathf.Clamp01(_trauma + amount);
        }

        /// <summary>Poussée vers l'avant, qui retombe d'elle-même.</summary>
        public void Punch(float amount) => _punch = Mathf.Max(_punch, amount);

        const float MaxShakeOffset = 0.12f;
        const float MaxShakeAngle = 1.2f;

        public void Snap()
        {
            Target(out _pos, out _rot);
            transform.SetPositionAndRotation(_pos, _rot);
        }

        private void LateUpdate()
        {
            // Target runs every frame, even under Override, so Match mode reruns its 40-step fit
            // each frame.
            Target(out var pos, out var rot);
            // Lissage exponentiel en temps non mis à l'échelle.
            float k = 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime);
            // k is independent of frame rate: at 60 fps k ≈ 0.095. Override replaces the state
            // outright, so when it ends, smoothing resumes from the override pose.
            if (Override) { _pos = OverridePos; _rot = OverrideRot; }
            else { _pos = Vector3.Lerp(_pos, pos, k); _rot = Quaternion.Slerp(_rot, rot, k); }

            // Punch : retombe linéairement.
            _punch = Mathf.MoveTowards(_punch, 0f, Time.unscaledDeltaTime * 2.5f);
            // Punch moves along the view axis only, 0.6 units per unit of punch. At 2.5/s, a punch
            // of 1 is gone in 0.4 s.
            var offs = _pos + _rot * Vector3.forward * (_punch * 0.6f);
            var finalRot = _rot;

            // Tremblement proportionnel au carré du trauma.
            if (_trauma > 0f)
            {
                float s = _trauma * _trauma;
                // 28 sets the shake speed. Each axis reads its own noise channel.
                float t = Time.unscaledTime * 28f;
                offs += _rot * new Vector3(
                    Noise(t, 0) * MaxShakeOffset * s,
                    Noise(t, 1) * MaxShakeOffset * s,
                    0f);
                finalRot *= Quaternion.Euler(
                    Noise(t, 2) * MaxShakeAngle * s,
                    Noise(t, 3) * MaxShakeAngle * s,
                    Noise(t, 4) * MaxShakeAngle * s);
                // Drains at 1.6/s in unscaled time, so full trauma fades in about 0.6 s even while
                // the game is paused.
                _trauma = Mathf.Max(0f, _trauma - Time.unscaledDeltaTime * 1.6f);
            }
            // Shake and punch reach only the transform and are never stored in _pos/_rot, so they
            // never feed the smoothing.
            transform.SetPositionAndRotation(offs, finalRot);
        }

        // Calcul itératif : pitch fixe, yaw 0. On ajuste la distance et le
        // centre jusqu'à ce que les lignes proche et lointaine tombent aux
        // hauteurs d'écran visées.
        private void FitMatch(out Vector3 pos, out Quaternion rot)
        {
            rot = Quaternion.Euler(56f, 0f, 0f);
            // Falls back to 32°, the value set in Create, when there is no camera.
            float tan = Mathf.Tan(Mathf.Deg2Rad * (_cam != null ? _cam.fieldOfView : 32f) * 0.5f);

            float mid = (MatchNear + MatchFar) * 0.5f;
            float dist = 16f;
            var fwd = rot * Vector3.forward;
            for (int it = 0; it < 40; it++)
            {
                var camPos = new Vector3(0f, 0f, mid) - fwd * dist;
                float nearY = ViewY(camPos, rot, new Vector3(0f, 0f,   MatchNear), tan);
                float farY = ViewY(camPos, rot, new Vector3(0f, 0f, MatchFar), tan);
                // The ratio of the current to the wanted screen span rescales the distance.
                // Clamping to 0.7–1.4 per step limits overshoot.
                dist *= Mathf.Clamp((farY - nearY) / (MatchFarY - MatchNearY), 0.7f, 1.4f);
                float midY = (nearY + farY) * 0.5f;
                float tgt = (MatchNearY + MatchFarY) * 0.5f;
                // Slides the centre along Z so the midpoint of the two lines moves toward the
                // target midpoint, 0.5825 with the defaults.
                mid -= (tgt - midY) * dist * 0.6f;
            }
            pos = new Vector3(0f, 0f, mid) - fwd * dist;
        }

        /// <summary>
        /// Viewport height of a world point: 0 at the bottom, 1 at the top. Depth is floored at
        /// 0.01 to avoid dividing by zero.
        /// </summary>
        static float ViewY(Vector3 camPos, Quaternion rot, Vector3 world, float tanHalf)
        {
            var vp = Quaternion.Inverse(rot) * (world - camPos);
            return 0.5f + 0.5f * (vp.y / Mathf.Max(0.01f, vp.z)) / tanHalf;
        }

        float Noise(float t, int ch)
        {
            // Remaps Perlin noise from [0,1] to [-1,1]. Channels read rows 13.7 apart.
            return Mathf.PerlinNoise(_seed + ch * 13.7f, t) * 2f - 1f;
        }

        void Target(out Vector3 pos, out Quaternion rot)
        {
            if (CurrentMode == Mode.Hero && Follow != null)
            {
                var look = Follow.position + Vector3.up * 0.85f;
                // The 215° offset places the camera behind the target and to one side.
                float yaw = Follow.eulerAngles.y + 215f;
                rot = Quaternion.Euler(34f, yaw, 0f);
                pos = look - rot * Vector3.forward * 5.4f;
                return;
            }
            if (CurrentMode == Mode.Match)
            {
                FitMatch(out pos, out rot);
                return;
            }
            if (CurrentMode == Mode.Lobby)
            {
                // Vue perchée sur l'autel, décalée latéralement selon le format.
                rot = Quaternion.Euler(16f, 0f, 0f);
                var focusL = new Vector3(0f, 1.05f, 0.4f);
                float aspectL = _cam != null ? _cam.aspect : 1.7778f;
                float tanHalfL = Mathf.Tan(Mathf.Deg2Rad * (_cam != null ? _cam.fieldOfView : 32f) * 0.5f) * aspectL;
                // Shifts sideways by 14% of the half-width seen at 7.2 units, so the offset
                // follows the aspect ratio.
                pos = focusL - rot * Vector3.forward * 7.2f - new Vector3(0.14f * tanHalfL * 7.2f, 0f, 0f);
                return;
            }

            rot = Quaternion.Euler(52f, 0f, 0f);
            float aspect = _cam != null ? _cam.aspect : 1.7778f;
            float fov = Mathf.Deg2Rad * (_cam != null ? _cam.fieldOfView : 32f);
            float halfH = fov * 0.5f;
            // Horizontal half-angle from the vertical one: at 16:9 and 32°, about 27°.
            float halfW = Mathf.Atan(Mathf.Tan(halfH) * aspect);
            var u = Board.HalfExtents;
            // Largeur du plateau avec 0.1 de marge.
            float dx = (u.x + 0.1f) / Mathf.Tan(halfW);
            // Profondeur du plateau projetée selon l'inclinaison de 52°.
            float dz = (u.z * Mathf.Sin(52f * Mathf.Deg2Rad) + 0.45f) / Mathf.Tan(halfH);
            // Keeps the farther of the width and depth fits, so the whole board fits on any aspect
            // ratio, plus 0.40 of margin.
            float dist = Mathf.Max(dx, dz) + 0.40f;
            var focus = new Vector3(0f, 0.35f, -0.25f);
            pos = focus - rot * Vector3.forward * dist;
        }
    }
}
