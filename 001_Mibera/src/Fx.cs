/*
 * Builds a set of procedural particle effects at runtime and plays them through static calls.
 * Create makes the single Fx instance and runs Build, which generates textures, clones two
 * material templates and creates non-looping world-space particle systems. Static entry points
 * return early if Create has not run, and Warm also needs it. Every particle is placed with an
 * explicit Emit call rather than by emission modules. Shoot draws projectiles from a pool that
 * Update ticks and refills. Skill maps a unit id to an effect kind and runs a timed coroutine that
 * chains emissions, pooled lightning lines, pooled point lights and optional camera shakes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Mibera
{
    // Effets visuels : particules, projectiles, éclairs et lumières ponctuelles.
    public sealed class Fx : MonoBehaviour
    {
        /// <summary>
        /// Shared instance set by Create and read by every static entry point; each one returns
        /// early while it is null.
        /// </summary>
        static Fx _i;
        /// <summary>
        /// Projectiles currently flying; Update ticks them each frame and removes the ones whose
        /// Tick returns false.
        /// </summary>
        readonly List<Projectile> _flying = new List<Projectile>();
        /// <summary>
        /// Finished projectiles, deactivated and kept for reuse so Shoot only builds a new one when
        /// this stack is empty.
        /// </summary>
        readonly Stack<Projectile> _pool = new Stack<Projectile>();
        /// <summary>
        /// Lightning lines; Bolt reuses any inactive one and adds a new one only when every
        /// existing line is still showing.
        /// </summary>
        readonly List<LineRenderer> _bolts = new List<LineRenderer>();
        /// <summary>
        /// Point lights for Flash; the list never grows past four entries.
        /// </summary>
        readonly List<Light> _lights = new List<Light>();

        /// <summary>
        /// Basic systems made in Build; the static effects above emit into them directly.
        /// </summary>
        ParticleSystem _sparks, _glow, _ring, _dust, _debris, _crack, _heal, _embers, _shards;
        /// <summary>
        /// Additive material shared by every projectile quad and its trail.
        /// </summary>
        Material _projMat;

        /// <summary>
        /// Must run before any effect call. Build runs right away, so the systems exist before the
        /// first emission.
        /// </summary>
        public static void Create(Transform parent)
        {
            var go = new GameObject("Effets");
            go.transform.SetParent(parent, false);
            _i = go.AddComponent<Fx>();
            _i.Build();
        }

        // Impact standard : éclats diffus + lueur + anneau au sol.
        public static void Impact(Vector3 pos, Vector3 dir, Color color, float power)
        {
            if (_i == null) return;
            // Count applies quality and reduced motion to the base amount. For example, power 1
            // gives 8 + 14 = 22 sparks at density 1, or round(7.26) = 7 with reduced motion on.
            int n = Count(8 + 14 * power);
            dir.y = 0f;
            // Only the horizontal direction is used. Anything shorter than about 0.03, such as
            // straight up, gives no lean, so normalizing never divides by nearly zero.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Each spark direction adds the horizontal lean, a random offset of up to 0.9 and
                // an upward bias of 0.2 to 0.9, then normalizes the sum. Only the speed factor
                // below sets the magnitude.
                var v = (dir + UnityEngine.Random.insideUnitSphere * 0.9f + Vector3.up * UnityEngine.Random.Range(0.2f, 0.9f)).normalized;
                // Speed is 2.5 to 5.5 scaled by 0.7 + 0.5 × power, so power 1 multiplies it by
                // 1.2. Colours are blended up to 60% toward white for variety.
                Emit(_i._sparks, pos, v * UnityEngine.Random.Range(2.5f, 5.5f) * (0.7f + power * 0.5f),
                    UnityEngine.Random.Range(0.04f, 0.08f), Color.Lerp(color, Color.white, UnityEngine.Random.value * 0.6f), UnityEngine.Random.Range(0.16f, 0.32f));
            }
            // A single central flash whose size grows with power: 1.6 at power 1.
            Emit(_i._glow, pos, Vector3.zero, 0.7f + power * 0.9f, Color.Lerp(color, Color.white, 0.55f), 0.12f);
            // The ground ring appears only for strong hits, and its y is pinned to 0.03 so it lies
            // on the floor whatever the hit height.
            if (power >= 0.8f) Ring(new Vector3(pos.x, 0.03f, pos.z), 1.2f + power, color, 0.32f);
        }

        // Choc au sol : impact + poussière + cratère + anneau de choc (Brokk, fissures).
        public static void GroundSlam(Vector3 pos, float radius, Color color)
        {
            if (_i == null) return;
            // All slam pieces start from this floor point, flattened to y 0.025 just under the
            // rings used elsewhere.
            Vector3 g = new Vector3(pos.x, 0.025f, pos.z);
            // Two rings at once, a wide tinted one and a narrower white one, so the shock reads as
            // a double wave.
            Ring(g, radius * 2.2f, color, 0.38f);
            Ring(g, radius * 1.3f, Color.white, 0.22f);
            Emit(_i._glow, g + Vector3.up * 0.3f, Vector3.zero, radius * 2.4f, Color.Lerp(color, Color.white, 0.4f), 0.16f);
            // The crack decal gets a random rotation and lives 1.8 s, far longer than the rest, so
            // the crater stays after the burst.
            Emit(_i._crack, g, Vector3.zero, radius * 2f, new Color(0.25f, 0.18f, 0.12f, 0.9f), 1.8f, UnityEngine.Random.Range(0f, 360f));

            // Dust puffs are spread evenly around a circle. With d = 16, each step is 2π/16 ≈ 0.39
            // rad, jittered by ±0.2 rad.
            int d = Count(16);
            for (int i = 0; i < d; i++)
            {
                float a = i * Mathf.PI * 2f / d + UnityEngine.Random.Range(-0.2f, 0.2f);
                var dv = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each puff starts 35% of the radius out from the centre and moves outward, with a
                // small lift.
                Emit(_i._dust, g + dv * radius * 0.35f, dv * UnityEngine.Random.Range(1.2f, 2.4f) + Vector3.up * 0.3f,
                    UnityEngine.Random.Range(0.35f, 0.6f), new Color(0.78f, 0.7f, 0.58f, 0.75f), UnityEngine.Random.Range(0.5f, 0.8f));
            }
            int cnt = Count(12);
            for (int i = 0; i < cnt; i++)
            {
                var v = UnityEngine.Random.insideUnitSphere;
                // The absolute value plus 0.8 makes every debris piece fly upward with at least
                // 0.8 of vertical component before it is scaled by 2.2 to 4.
                v.y = Mathf.Abs(v.y) + 0.8f;
                Emit(_i._debris, g + Vector3.up * 0.05f, v * UnityEngine.Random.Range(2.2f, 4f), UnityEngine.Random.Range(0.06f, 0.12f),
                    new Color(0.42f, 0.34f, 0.26f, 1f), UnityEngine.Random.Range(0.5f, 0.8f), UnityEngine.Random.Range(0f, 360f));
            }
            // Ends with an Impact at power 1.2, which is at or above 0.8, so that call also adds
            // its own ring. Its straight-up direction is flattened to zero, so the sparks get no
            // lean.
            Impact(g + Vector3.up * 0.25f, Vector3.up, color, 1.2f);
        }

        // Anneau rapide.
        public static void Ring(Vector3 pos, float size, Color color, float life)
        {
            if (_i == null) return;
            // Thin wrapper over the ring system, also used by Impact and Heal for their floor
            // rings.
            Emit(_i._ring, pos, Vector3.zero, size, color, life);
        }

        // Nuage de poussière discret (déplacement au sol).
        public static void Dust(Vector3 pos, float amount)
        {
            if (_i == null) return;
            // An amount of 0 still gives 3 puffs at full density, and Count never returns fewer
            // than one.
            int n = Count(3 + 6 * amount);
            for (int i = 0; i < n; i++)
            {
                var v = UnityEngine.Random.insideUnitSphere;
                // Flattening the random vector keeps the drift horizontal; the fixed upward term
                // below supplies the only lift.
                v.y = 0f;
                // The height is forced to 0.05 whatever pos.y is, so the dust always hugs the
                // floor.
                Emit(_i._dust, new Vector3(pos.x, 0.05f, pos.z) + v * 0.15f, v.normalized * UnityEngine.Random.Range(0.4f, 1.1f) + Vector3.up * 0.25f,
                    UnityEngine.Random.Range(0.22f, 0.4f) * (0.6f + amount * 0.5f), new Color(0.8f, 0.73f, 0.6f, 0.6f), UnityEngine.Random.Range(0.4f, 0.7f));
            }
        }

        // Aspiration de braises vers la main.
        public static void Gather(Vector3 hand, Color color, float duration)
        {
            if (_i == null) return;
            int n = Count(14);
            for (int i = 0; i < n; i++)
            {
                // Embers start on a shell 0.6 to 1 away from the hand.
                Vector3 start = hand + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.6f, 1f);
                float life = UnityEngine.Random.Range(0.6f, 1f) * duration;
                // Velocity is the offset divided by lifetime, and the ember system has zero
                // gravity, so each ember arrives at the hand as it dies. For example, a start 0.8
                // away with a 0.5 s life moves at 1.6 per second.
                Emit(_i._embers, start, (hand - start) / life, UnityEngine.Random.Range(0.05f, 0.1f), Color.Lerp(color, Color.white, 0.3f), life);
            }
            // The hand glow lasts the whole gather duration, longer than any single ember.
            Emit(_i._glow, hand, Vector3.zero, 0.9f, color, duration);
        }

        // Soin qui monte.
        public static void Heal(Vector3 pos, Color color)
        {
            if (_i == null) return;
            int n = Count(12);
            for (int i = 0; i < n; i++)
            {
                // Sparkles start in a disc of radius 0.35 around pos, at heights of 0 to 0.6, and
                // rise at 0.6 to 1.3.
                var off = UnityEngine.Random.insideUnitCircle * 0.35f;
                Emit(_i._heal, pos + new Vector3(off.x, UnityEngine.Random.Range(0f, 0.6f), off.y), Vector3.up * UnityEngine.Random.Range(0.6f, 1.3f),
                    UnityEngine.Random.Range(0.06f, 0.12f), color, UnityEngine.Random.Range(0.6f, 0.9f));
            }
            // The ring is placed on the floor under the heal, whatever height pos has.
            Ring(new Vector3(pos.x, 0.03f, pos.z), 1.1f, color, 0.45f);
        }

        // Bouffée de fumée et d'éclats.
        public static void Poof(Vector3 pos, Color color)
        {
            if (_i == null) return;
            int n = Count(14);
            for (int i = 0; i < n; i++)
            {
                var v = UnityEngine.Random.insideUnitSphere;
                // Taking the absolute value and scaling by 0.6 keeps the smoke flat and never
                // sinking.
                v.y = Mathf.Abs(v.y) * 0.6f;
                Emit(_i._dust, pos + v * 0.25f, v * UnityEngine.Random.Range(0.6f, 1.6f) + Vector3.up * 0.4f, UnityEngine.Random.Range(0.4f, 0.75f),
                    new Color(0.86f, 0.82f, 0.9f, 0.8f), UnityEngine.Random.Range(0.6f, 0.95f));
            }
            int s = Count(10);
            // The star shards use Count(10) separately from the smoke, so both scale with quality
            // on their own.
            for (int i = 0; i < s; i++)
                Emit(_i._shards, pos + UnityEngine.Random.insideUnitSphere * 0.3f, Vector3.up * UnityEngine.Random.Range(1f, 2.2f) + UnityEngine.Random.insideUnitSphere * 0.6f,
                    UnityEngine.Random.Range(0.05f, 0.09f), Color.Lerp(color, Color.white, 0.5f), UnityEngine.Random.Range(0.6f, 1f));
        }

        // Projectile vers une cible.
        public static void Shoot(Vector3 from, Transform to, float duration, Color color, float arc, float size)
        {
            if (_i == null) return;
            // Pops a pooled projectile if one is free, otherwise builds one.
            var p = _i._pool.Count > 0 ? _i._pool.Pop() : _i.NewProjectile();
            // Hands the path, duration, colour, arc height and size to the projectile.
            p.Begin(from, to, duration, color, arc, size);
            // Once listed here, the projectile is advanced by Update until it reports it is done.
            _i._flying.Add(p);
        }

        // Préchauffage : une émission quasi invisible sur chaque système avant la première utilisation.
        public static void Warm(Vector3 at)
        {
            if (_i == null) return;
            // Alpha 0.004 makes the warm-up particles practically invisible.
            var c = new Color(1, 1, 1, 0.004f);
            // Covers both the basic systems and the skill systems from BuildSkills, so every
            // system has emitted at least once.
            foreach (var ps in new[] { _i._sparks, _i._glow, _i._ring, _i._dust, _i._debris, _i._crack,
                _i._heal, _i._embers, _i._shards, _i._leaf, _i._petal, _i._coin, _i._shard,
                _i._hexWall, _i._hexGround, _i._runeGround, _i._ringV, _i._sparksBig,
                _i._glowS, _i._ringS, _i._sparksS, _i._embersS, _i._pillar })
                Emit(ps, at, Vector3.zero, 0.01f, c, 0.05f);
            // Also cycles one projectile through the pool, passing a null target and a 0.05 s
            // duration.
            Shoot(at, null, 0.05f, c, 0f, 0.01f);
        }

        /// <summary>
        /// Scales a base amount by FxDensity and by 0.33 when reduced motion is on, rounds it, and
        /// never goes below 1. For example, n = 12 at density 0.5 with reduced motion gives 12 ×
        /// 0.5 × 0.33 = 1.98, which rounds to 2.
        /// </summary>
        static int Count(float n) { return Mathf.Max(1, Mathf.RoundToInt(n * Quality.FxDensity * (Accessibility.ReduceMotion ? 0.33f : 1f))); }

        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, Color color, float life, float rotation = 0f)
        {
            // Every particle property comes from these parameters, and applyShapeToPosition is
            // false, so the particle appears exactly at pos with the given velocity, size, colour,
            // lifetime and rotation.
            var p = new ParticleSystem.EmitParams { position = pos, velocity = vel, startSize = size, startColor = color, startLifetime = life, rotation = rotation, applyShapeToPosition = false };
            ps.Emit(p, 1);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Iterates backward so RemoveAt does not shift unvisited entries. A finished
            // projectile is hidden, pooled and dropped from the flying list in one step.
            for (int i = _flying.Count - 1; i >= 0; i--)
                if (!_flying[i].Tick(dt)) { _flying[i].gameObject.SetActive(false); _pool.Push(_flying[i]); _flying.RemoveAt(i); }
        }

        // ---------------------------------------------------------------
        //  Textures procédurales (aucun fichier image).
        // ---------------------------------------------------------------

        public static Texture2D TexSoft, TexRing, TexStar, TexSmoke, TexCrack, TexChunk, TexStreak;

        /// <summary>
        /// The order matters here: textures first, then materials built from them, then systems,
        /// then BuildSkills, which reuses TexSoft, TexRing and TexStreak.
        /// </summary>
        void Build()
        {
            // Soft blob: alpha is (1 − r)^2.2. It is 1 at the centre and 0 at r = 1 and beyond,
            // since the corners reach r ≈ 1.41.
            TexSoft = Radial(64, r => Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f));
            // A thin band peaking at r = 0.82 that drops to zero 0.12 either side. The second
            // factor blanks everything inside r = 0.3. For example, r = 0.88 gives 1 − 0.06 / 0.12
            // = 0.5.
            TexRing = Radial(128, r => Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.12f) * Mathf.Clamp01((r - 0.3f) * 2f));
            TexStar = Star(64);
            TexSmoke = Smoke(64);
            TexCrack = Crack(256);
            // Chunk: fully opaque up to r = 0.7, then a linear fall to zero at r = 1.
            TexChunk = Radial(32, r => r < 0.7f ? 1f : Mathf.Clamp01((1f - r) / 0.3f));
            // Like TexSoft but with a gentler exponent of 1.4, used for the stretched spark
            // streaks.
            TexStreak = Radial(64, r => Mathf.Pow(Mathf.Clamp01(1f - r), 1.4f));

            // Loaded from Resources under these paths; Mat clones them, so the loaded assets are
            // not modified.
            var add = Resources.Load<Material>("Materials/FxAdd");
            var alpha = Resources.Load<Material>("Materials/FxAlpha");

            // The arguments are name, material, render mode, gravity modifier, alpha gradient over
            // life and size curve over life. The sparks stretch along their velocity and fall
            // under gravity 2.2.
            _sparks = System("Etincelles", Mat(add, TexStreak, 2.2f), ParticleSystemRenderMode.Stretch, 2.2f, Fade(0f, 0.7f), Curve(1f, 0.2f));
            _glow = System("Flash", Mat(add, TexSoft, 1.6f), ParticleSystemRenderMode.Billboard, 0f, Fade(0f, 0.2f), Curve(0.5f, 1.15f));
            _ring = System("Anneau", Mat(add, TexRing, 1.8f), ParticleSystemRenderMode.HorizontalBillboard, 0f, Fade(0f, 0.15f), Curve(0.15f, 1f, true));
            // Negative gravity makes dust drift upward, and a drag of 3 quickly kills its initial
            // speed.
            _dust = System("Poussiere", Mat(alpha, TexSmoke, 1f), ParticleSystemRenderMode.Billboard, -0.15f, Fade(0.15f, 0.35f), Curve(0.5f, 1.4f), drag: 3f);
            _debris = System("Eclats", Mat(alpha, TexChunk, 1f), ParticleSystemRenderMode.Billboard, 5f, Fade(0f, 0.8f), Curve(1f, 0.6f));
            _crack = System("Fissure", Mat(alpha, TexCrack, 1f), ParticleSystemRenderMode.HorizontalBillboard, 0f, Fade(0.05f, 0.65f), Curve(0.85f, 1f, true));
            _heal = System("Soin", Mat(add, TexStar, 1.6f), ParticleSystemRenderMode.Billboard, -0.2f, Fade(0.1f, 0.5f), Curve(1f, 0.3f));
            _embers = System("Braises", Mat(add, TexSoft, 2f), ParticleSystemRenderMode.Billboard, 0f, Fade(0.2f, 0.3f), Curve(0.6f, 1.1f));
            _shards = System("Ames", Mat(add, TexStar, 1.8f), ParticleSystemRenderMode.Billboard, -0.4f, Fade(0.1f, 0.6f), Curve(1f, 0.2f));
            // A higher sorting fudge makes the crack decal tend to sort behind other transparent
            // particles, keeping it under the slam.
            _crack.GetComponent<ParticleSystemRenderer>().sortingFudge = 10f;

            _projMat = Mat(add, TexSoft, 2.2f);
            BuildSkills();
        }

        /// <summary>
        /// Clones the template so each system gets its own texture and _Intensity value without
        /// touching the shared asset.
        /// </summary>
        static Material Mat(Material template, Texture tex, float intensity)
        {
            var m = new Material(template);
            m.SetTexture("_BaseMap", tex);
            m.SetFloat("_Intensity", intensity);
            return m;
        }

        /// <summary>
        /// Builds a child system that only shows particles pushed by Emit: emission and shape are
        /// off, there is no loop and no play on awake. World simulation keeps particles in place if
        /// the Fx object moves.
        /// </summary>
        ParticleSystem System(string name, Material mat, ParticleSystemRenderMode mode, float gravity, Gradient color, AnimationCurve size, float drag = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears first so the settings below are applied to an idle, empty system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.loop = false;
            // Caps each system at 600 live particles; emissions beyond that are not added.
            main.maxParticles = 600;
            main.gravityModifier = gravity;
            // Hierarchy scaling means any scale on the parent objects also scales the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = color;
            // Size over lifetime multiplies the start size given to Emit, so the size curve is
            // relative and Emit sets the absolute scale.
            var sol = ps.sizeOverLifetime; sol.enabled = true; sol.size = new ParticleSystem.MinMaxCurve(1f, size);
            // The velocity limit module is enabled only when a positive drag is passed, and the
            // drag does not depend on particle size.
            if (drag > 0f)
            {
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = drag;
                limit.multiplyDragByParticleSize = false;
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = mode;
            r.alignment = ParticleSystemRenderSpace.View;
            // Only stretched particles get these values, which set their length from speed plus a
            // fixed length factor.
            if (mode == ParticleSystemRenderMode.Stretch) { r.velocityScale = 0.06f; r.lengthScale = 1.6f; }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Play keeps the system simulating, so particles added by Emit move and age.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The colour keys are white, so the tint comes only from the emitted start colour. Alpha
        /// starts at 0 when fadeIn &gt; 0 (otherwise 1), reaches 1 at max(0.01, fadeIn), holds
        /// until fadeOutStart, then falls to 0 at the end of life. For example, Fade(0.15, 0.35)
        /// fades in over the first 15% of life, holds until 35%, then fades out.
        /// </summary>
        static Gradient Fade(float fadeIn, float fadeOutStart)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(fadeIn > 0 ? 0f : 1f, 0f), new GradientAlphaKey(1f, Mathf.Max(0.01f, fadeIn)), new GradientAlphaKey(1f, fadeOutStart), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// The default is a smooth ease-in-out from start to end. easeOut instead gives a start
        /// slope of 3 × (end − start) and a flat end, so rings burst outward and then settle. For
        /// example, Curve(0.15, 1, true) starts with slope 2.55.
        /// </summary>
        static AnimationCurve Curve(float start, float end, bool easeOut = false)
        {
            if (!easeOut) return AnimationCurve.EaseInOut(0f, start, 1f, end);
            return new AnimationCurve(new Keyframe(0f, start, 0f, (end - start) * 3f), new Keyframe(1f, end, 0f, 0f));
        }

        delegate float RadialFn(float r);
        static Texture2D Radial(int size, RadialFn f)
        {
            // Clamp wrap avoids edge bleed. Mipmaps are requested because the textures are shown
            // at many sizes.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "fx" };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel centre into −1..1. For size 64, x = 0 gives 0.5 / 64 × 2 − 1
                    // ≈ −0.984, so r is the distance from the texture centre.
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float a = Mathf.Clamp01(f(Mathf.Sqrt(dx * dx + dy * dy)));
                    // RGB stays white and only alpha carries the shape, so one texture can be
                    // tinted any colour.
                    px[y * size + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels32(px);
            // The second argument marks the texture non-readable after upload, so the CPU-side
            // pixels are not kept.
            t.Apply(true, true);
            return t;
        }

        static Texture2D Star(int size)
        {
            return Radial2(size, (dx, dy) =>
            {
                float r = Mathf.Sqrt(dx * dx + dy * dy), a = Mathf.Atan2(dy, dx);
                // |cos(2.5a)| peaks five times around the circle. Raising it to the sixth power
                // sharpens the peaks, so the edge radius swings from 0.55 between spikes to 0.95
                // at the tips.
                float spike = 0.55f + 0.4f * Mathf.Pow(Mathf.Abs(Mathf.Cos(a * 2.5f)), 6f);
                // A hard edge, the spike radius minus r times 6, plus a soft cubic core at half
                // strength, so the centre stays bright.
                return Mathf.Clamp01((spike - r) * 6f) + Mathf.Pow(Mathf.Clamp01(1f - r), 3f) * 0.5f;
            });
        }

        static Texture2D Smoke(int size)
        {
            // A random noise offset per run, so the smoke pattern differs between sessions.
            float ox = UnityEngine.Random.value * 50f;
            return Radial2(size, (dx, dy) =>
            {
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Perlin noise remapped to 0.4..1 so the puff is never fully transparent inside.
                float n = Mathf.PerlinNoise(ox + dx * 2.5f, ox + dy * 2.5f) * 0.6f + 0.4f;
                // The disc is fully opaque out to r = 0.375, where (1 − r) × 1.6 reaches 1, then
                // fades to zero at r = 1.
                return Mathf.Clamp01((1f - r) * 1.6f) * n;
            });
        }

        static Texture2D Crack(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "crack" };
            var a = new float[size * size];
            // A fixed seed gives the same crack pattern on every run, unlike the smoke.
            var rng = new System.Random(7);
            for (int i = 0; i < 9; i++)
            {
                // Nine main branches are spread evenly around the centre, each rotated by up to
                // 0.4 rad of random jitter.
                float ang = (float)(i / 9.0 * Mathf.PI * 2.0 + rng.NextDouble() * 0.4);
                // Each branch runs 0.46 of the texture width from the centre, starting 3.2 pixels
                // wide, with up to two levels of sub-branches.
                Branch(a, size, size / 2f, size / 2f, ang, size * 0.46f, 3.2f, rng, 2);
            }
            var px = new Color32[size * size];
            // Branch writes coverage into a float buffer; it is converted to alpha only once all
            // strokes are drawn.
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1, 1, 1, Mathf.Clamp01(a[i]));
            // Halo sombre autour de la fissure.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - size / 2f, dy = y - size / 2f;
                    // d is the distance in units of 12% of the size, about 30.7 pixels for 256, so
                    // the halo covers only the crater centre.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / (size * 0.12f);
                    // The halo alpha is (1 − d²) × 0.85, combined by max so the cracks drawn over
                    // it keep their full strength.
                    if (d < 1f) px[y * size + x] = new Color(1, 1, 1, Mathf.Max(px[y * size + x].a / 255f, (1f - d * d) * 0.85f));
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        static void Branch(float[] a, int size, float x, float y, float ang, float len, float width, System.Random rng, int depth)
        {
            // The stroke advances 2 pixels per step, so the step count is half the length. For
            // example, len 117.76 gives 59 steps.
            int steps = Mathf.CeilToInt(len / 2f);
            for (int i = 0; i < steps; i++)
            {
                // A random walk of up to ±0.25 rad per step makes the line wander.
                ang += (float)(rng.NextDouble() - 0.5) * 0.5f;
                x += Mathf.Cos(ang) * 2f;
                y += Mathf.Sin(ang) * 2f;
                // Width tapers linearly from width + 0.6 down to 0.6 at the tip. For example,
                // width 3.2 at step 0 of 59 gives w = 3.8.
                float w = width * (1f - i / (float)steps) + 0.6f;
                // The stamp square is one pixel wider than w, so the soft edge fits inside it.
                int r = Mathf.CeilToInt(w + 1f);
                for (int oy = -r; oy <= r; oy++)
                    for (int ox = -r; ox <= r; ox++)
                    {
                        int px = (int)x + ox, py = (int)y + oy;
                        // Pixels outside the texture are skipped, so branches may run off the edge
                        // harmlessly.
                        if (px < 0 || py < 0 || px >= size || py >= size) continue;
                        float d = Mathf.Sqrt(ox * ox + oy * oy);
                        // Coverage w − d + 0.5 gives about one pixel of soft edge. Max keeps
                        // crossing strokes from adding up.
                        a[py * size + px] = Mathf.Max(a[py * size + px], Mathf.Clamp01(w - d + 0.5f));
                    }
                // Each step has a 7% chance to fork at ±0.7 rad, with 45% of the length and 70% of
                // the current width. depth limits the nesting to two more levels.
                if (depth > 0 && rng.NextDouble() < 0.07)
                    Branch(a, size, x, y, ang + (rng.NextDouble() < 0.5 ? -0.7f : 0.7f), len * 0.45f, w * 0.7f, rng, depth - 1);
            }
        }

        delegate float Fn2(float dx, float dy);
        /// <summary>
        /// Same pixel mapping and output as Radial, but the shape function receives x and y
        /// separately for shapes that are not round.
        /// </summary>
        static Texture2D Radial2(int size, Fn2 f)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "fx" };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    px[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(f(dx, dy)));
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // --- Géométrie partagée (un seul carré pour tous les projectiles) ----------
        static Mesh _quad;
        /// <summary>
        /// The quad mesh is built once and shared by every object this creates. It is a unit square
        /// centred on the origin in the XY plane.
        /// </summary>
        public static GameObject Quad(string name)
        {
            if (_quad == null)
            {
                _quad = new Mesh { name = "Carre" };
                _quad.vertices = new[] { new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(-0.5f, 0.5f), new Vector3(0.5f, 0.5f) };
                _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                _quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
                _quad.RecalculateBounds();
            }
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// Projectiles are a shared quad plus a trail, both drawing with _projMat. The trail lasts
        /// 0.18 s and tapers to zero width.
        /// </summary>
        Projectile NewProjectile()
        {
            var go = Quad("Projectile");
            go.transform.SetParent(transform, false);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _projMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = _projMat;
            tr.time = 0.18f;
            tr.minVertexDistance = 0.04f;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.widthCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            var p = go.AddComponent<Projectile>();
            // Hands the trail and renderer to the Projectile component so it can drive them.
            p.Trail = tr;
            p.Renderer = mr;
            return p;
        }

        // =================================================================
        //  EFFETS PAR COMPÉTENCE
        // =================================================================

        public static bool HasSignature(string id) { return Signature.ContainsKey(id); }

        // Colonne lumineuse.
        public static void Beam(Vector3 ground, Color color, float width, float height, float life)
        {
            // Static access to the instance-only Pillar column.
            if (_i == null) return;
            _i.Pillar(ground, color, width, height, life);
        }

        public static void BigRing(Vector3 ground, Color color, float size, float life)
        {
            if (_i == null) return;
            // Same as Ring but on the skill ring system, flattened to floor height.
            Emit(_i._ringS, new Vector3(ground.x, 0.03f, ground.z), Vector3.zero, size, color, life);
        }

        public static void Sparkle(Vector3 pos, Color color)
        {
            if (_i == null) return;
            // One rising star sparkle with a little random spread, on the heal system.
            Emit(_i._heal, pos, Vector3.up * UnityEngine.Random.Range(0.8f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.3f,
                UnityEngine.Random.Range(0.07f, 0.13f), color, UnityEngine.Random.Range(0.6f, 1f));
        }

        // Point d'entrée d'une compétence à la portée : l'effet propre à l'ID si enregistré,
        // sinon l'impact standard dans la couleur de l'élément. `dst` null pour les
        // compétences sans cible.
        public static void Skill(string id, UnitView src, UnitView dst, CameraRig rig)
        {
            // A missing source plays nothing. A missing target makes the caster its own target and
            // sets hasTarget to false, which steers the default case toward Heal. Ids not in
            // Signature fall to the default case.
            if (_i == null || src == null) return;
            string kind = Signature.TryGetValue(id, out var k) ? k : "generic";
            // The coroutine runs on the Fx object, so its delayed steps depend on that object
            // staying active.
            _i.StartCoroutine(_i.PlaySkill(kind, src, dst != null ? dst : src, dst != null, rig));
        }

        IEnumerator PlaySkill(string kind, UnitView src, UnitView dst, bool hasTarget, CameraRig rig)
        {
            // Feet positions are flattened to floor height, while Chest gives the height used for
            // glows and projectiles.
            Vector3 from = Ground(src.transform.position), to = Ground(dst.transform.position);
            Vector3 chest = src.Chest, target = dst.Chest;
            // Forward is the flat caster-to-target direction. When the two are within 0.1 units,
            // as for self-targeted skills, it falls back to the caster's facing.
            Vector3 fwd = to - from; fwd.y = 0; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : src.transform.forward;
            Color c = src.Element;

            // Activation commune.
            Emit(_glowS, chest, Vector3.zero, 1.6f, Color.Lerp(c, Color.white, 0.4f), 0.22f);
            // Every kind first plays the same activation at the caster: glow, ring, column,
            // sparkles and a light.
            Emit(_ringS, from, Vector3.zero, 2.2f, c, 0.45f);
            Pillar(from, c, 0.9f, 2.6f, 0.35f);
            Sparkles(chest, Color.Lerp(c, Color.white, 0.5f), 10);
            Flash(chest, c, 3f, 3.5f, 0.3f);

            // Each case stages its effect with waits. In projectile cases the wait equals the
            // Shoot duration, so the payoff lands as the projectile arrives.
            switch (kind)
            {
                case "aegis": // Pip : bouclier doré
                    Glow(chest, Hex("#ffd84a"), 2.2f, 0.5f);
                    Emit(_hexWall, chest, Vector3.zero, 2.4f, Hex("#ffd84a"), 0.65f);
                    Emit(_hexGround, from, Vector3.zero, 2.6f, Hex("#ffd84a"), 0.7f);
                    Pillar(from, Hex("#ffd84a"), 1.6f, 3.2f, 0.6f);
                    // Every wait uses WaitForSeconds, so effect timing follows scaled game time.
                    yield return Wait(0.12f);
                    Emit(_hexWall, chest, Vector3.zero, 1.8f, Color.white, 0.45f);
                    Sparkles(chest + Vector3.up * 0.4f, Hex("#fff3b0"), 8);
                    break;

                case "bulwark": // Tordin : mur de bouclier + éclats
                    Emit(_hexWall, chest + fwd * 0.7f, Vector3.zero, 2.2f, Hex("#c9d6e8"), 0.55f);
                    // A gravityUp of 4 adds an upward push of 1.2 to every shard.
                    Pieces(_shard, chest + fwd * 0.9f, new[] { Hex("#9fb4d0"), Hex("#e6edf7"), Hex("#ffb347") }, 12, 3.2f, 0.6f, 4f);
                    // The camera rig is optional; every shake or punch is skipped when it is null.
                    rig?.Shake(0.15f);
                    yield return Wait(0.18f);
                    GroundRing(from, Hex("#6dff9a"), 4.2f, 0.55f, true);
                    Sparkles(chest, Hex("#6dff9a"), 8);
                    break;

                case "royal": // Elinor : trait doré vers l'allié
                    // The 0.2 s flight matches the wait below, so the glow and column fire on
                    // arrival.
                    Shoot(chest, dst.transform, 0.2f, Hex("#ffd84a"), 0.4f, 0.55f);
                    Trail(chest, target, Hex("#fff3b0"), 8, 0.2f);
                    yield return Wait(0.2f);
                    Glow(target, Hex("#ffd84a"), 2.8f, 0.4f);
                    Pillar(to, Hex("#ffd84a"), 1.1f, 4f, 0.3f);
                    Radial(target, 10, 5f, Hex("#ffd84a"), Color.white, 0.28f);
                    GroundRing(to, Hex("#ffd84a"), 3f, 0.38f, false);
                    Flash(target, Hex("#ffd84a"), 4f, 4f, 0.3f);
                    rig?.Shake(0.2f); rig?.Punch(0.2f);
                    break;

                case "sunburst": // Aube : soleil
                    Glow(chest + Vector3.up * 1.2f, Hex("#ffe680"), 3.2f, 0.8f);
                    Flash(chest + Vector3.up * 1.2f, Hex("#ffe680"), 5f, 6f, 0.7f);
                    // Twelve rays fan out from a point above the caster, with every third ray
                    // white.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = i / 12f * Mathf.PI * 2f;
                        var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 0.6f + 0.3f, Mathf.Sin(a) * 0.5f);
                        Emit(_sparksS, chest + Vector3.up * 1.2f, dir * 4f, 0.09f, i % 3 == 0 ? Color.white : Hex("#ffe680"), 0.45f);
                    }
                    GroundRing(from, Hex("#ffe680"), 5.5f, 0.75f);
                    yield return Wait(0.26f);
                    Pillar(to, Hex("#fff3b0"), 1.3f, 3.4f, 0.55f);
                    Heal(to, Hex("#6dff9a"));
                    break;

                case "leafvolley": // Lila : salve de feuilles
                    for (int v = 0; v < 9; v++)
                    {
                        // Each leaf lands at a random point within ±1.1 of the target.
                        var off = to + new Vector3(UnityEngine.Random.Range(-1.1f, 1.1f), 0f, UnityEngine.Random.Range(-1.1f, 1.1f));
                        var start = off + new Vector3(-1.2f, 5.5f, -0.6f);
                        // Velocity (landing − start) / 0.32 with a 0.32 s life on a gravity-free
                        // system ends each streak exactly at its landing point. The nine leaves
                        // take 0.36 s in total.
                        Emit(_sparksBig, start, (off - start) / 0.32f, 0.12f, v % 2 == 0 ? Hex("#e8ffd0") : Hex("#7fd36b"), 0.32f);
                        yield return Wait(0.04f);
                    }
                    yield return Wait(0.18f);
                    Pieces(_leaf, target, new[] { Hex("#7fd36b"), Hex("#4fa34a"), Hex("#c4ef7a") }, 14, 2f, 1f, 0.6f);
                    GroundRing(to, Hex("#7fd36b"), 3f, 0.35f, false);
                    Dust(to, 1f);
                    break;

                case "bloom": // Fougère : floraison + nuage de pétales
                    Glow(target, Hex("#7fd36b"), 2.4f, 0.7f);
                    for (int i = 0; i < 14; i++)
                    {
                        // The angle covers two full turns over 14 petals while rising 0.04 per
                        // petal, tracing a spiral. Velocity follows the circle's tangent, and
                        // rotation matches the angle.
                        float a = i / 14f * Mathf.PI * 4f;
                        var pos = target + new Vector3(Mathf.Cos(a) * 0.9f, -0.3f + i * 0.04f, Mathf.Sin(a) * 0.9f);
                        Emit(_petal, pos, new Vector3(-Mathf.Sin(a), 1.2f, Mathf.Cos(a)) * 0.9f, 0.16f,
                            i % 2 == 0 ? Hex("#ffb3d9") : Hex("#fff0f6"), 0.8f, a * Mathf.Rad2Deg);
                        if (i % 3 == 0) yield return Wait(0.03f);
                    }
                    GroundRing(to, Hex("#7fd36b"), 4f, 0.65f, true);
                    Pillar(to, Hex("#9cff9a"), 1.3f, 3.4f, 0.6f);
                    Heal(to, Hex("#6dff9a"));
                    break;

                case "thorns": // Saule : épines qui se referment
                    Pieces(_leaf, chest, new[] { Hex("#3f7a3a"), Hex("#7fd36b") }, 8, 1.4f, 0.6f, 0.4f);
                    yield return Wait(0.16f);
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i / 8f * Mathf.PI * 2f;
                        // Eight thorns start 1.6 out around the target. Speed s / 0.2 closes that
                        // gap in 0.2 s, just inside their 0.22 s life.
                        var s = new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * 1.6f;
                        Emit(_sparksBig, target + s, -s / 0.2f, 0.11f, Hex("#5a3a1e"), 0.22f);
                    }
                    Slash(target, fwd, Hex("#b8f08a"), 1.1f);
                    Pieces(_leaf, target, new[] { Hex("#7fd36b"), Hex("#e8ffd0") }, 9, 2.2f, 0.7f, 0.6f);
                    Glow(target, Hex("#9be36b"), 2.2f, 0.32f);
                    GroundRing(to, Hex("#5a8a3a"), 2.6f, 0.4f, false);
                    Flash(target, Hex("#9be36b"), 4f, 3.5f, 0.25f);
                    break;

                case "roots": // Ylvane : racines + soin
                    GroundRing(to, Hex("#7fd36b"), 4.6f, 0.65f, true);
                    for (int i = 0; i < 12; i++)
                    {
                        float a = i / 12f * Mathf.PI * 2f;
                        // Twelve roots burst upward in a 1.6 ring and lean inward, pausing after
                        // every third so the ring fills in over about 0.1 s.
                        var pos = to + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
                        Emit(_sparksBig, pos, Vector3.up * 5f + (to - pos) * 0.8f, 0.13f, i % 2 == 0 ? Hex("#6b4423") : Hex("#8a5a2b"), 0.42f);
                        Emit(_debris, pos, Vector3.up * 2.2f + UnityEngine.Random.insideUnitSphere, 0.08f, Hex("#5c4a32"), 0.6f);
                        if (i % 3 == 0) yield return Wait(0.025f);
                    }
                    yield return Wait(0.2f);
                    Glow(target, Hex("#7fd36b"), 2f, 0.5f);
                    Pieces(_leaf, target, new[] { Hex("#ffb347"), Hex("#7fd36b") }, 8, 1.6f, 0.9f, 0.5f);
                    break;

                case "slam": // Brokk : coup de poing
                    Fx.GroundSlam(to, 0.6f, Hex("#ff9a3c"));
                    GroundRing(to, Hex("#9fb4d0"), 2.6f, 0.38f, false);
                    Flash(to + Vector3.up * 0.4f, Hex("#ff9a3c"), 5f, 4f, 0.25f);
                    rig?.Shake(0.45f); rig?.Punch(0.4f);
                    // Calls Freeze on both target and caster for 0.10 together with the shake.
                    dst.Freeze(0.10f); src.Freeze(0.10f);
                    break;

                case "cannon": // Gunda : tir + explosion
                    // A spread of 0.4 tilts the muzzle streaks up to ±12 degrees around the firing
                    // direction.
                    Streaks(chest + fwd * 0.4f, fwd, 0.4f, Hex("#d9d2c4"), 8, 3f, 0.3f);
                    Shoot(chest, dst.transform, 0.22f, Hex("#3a3a3a"), 0.6f, 0.35f);
                    Trail(chest, target, Hex("#d9d2c4"), 6, 0.22f);
                    yield return Wait(0.22f);
                    Explosion(target, Hex("#ff9a3c"), 1.2f);
                    rig?.Shake(0.35f); rig?.Punch(0.25f);
                    break;

                case "runestrike": // Runar : rune + foudre
                    Emit(_runeGround, to, Vector3.zero, 3.6f, Hex("#5aa9ff"), 0.7f);
                    GroundRing(to, Hex("#5aa9ff"), 3.8f, 0.65f, true);
                    yield return Wait(0.2f);
                    // The lightning drops from 7 units above the target, slightly offset, so the
                    // line is not perfectly vertical.
                    Bolt(to + new Vector3(0.2f, 7f, 0.1f), target, Hex("#9fd0ff"), 0.22f);
                    Pillar(to, Hex("#5aa9ff"), 0.9f, 7f, 0.25f);
                    Glow(target, Hex("#5aa9ff"), 3f, 0.35f);
                    // A spread of 6.3 is above 3, so Streaks ignores the direction and scatters
                    // these sparks in all directions.
                    Streaks(target, Vector3.up, 6.3f, Hex("#c8ecff"), 12, 3.2f, 0.3f);
                    Flash(target, Hex("#5aa9ff"), 7f, 5f, 0.18f);
                    rig?.Shake(0.3f);
                    break;

                case "backstab": // Grik : fumée + double entaille
                    Poof(chest, Hex("#4b2e1a"));
                    yield return Wait(0.12f);
                    // Two slashes rotated ±45 degrees around forward, 0.07 s apart, form a cross.
                    Slash(target, Quaternion.Euler(0, 45, 0) * fwd, Hex("#e8ffd0"), 1.2f);
                    yield return Wait(0.07f);
                    Slash(target, Quaternion.Euler(0, -45, 0) * fwd, Hex("#e8ffd0"), 1.2f);
                    Pieces(_coin, target + Vector3.up * 0.3f, new[] { Hex("#ffd84a") }, 7, 2.2f, 0.9f, 6f);
                    Glow(target, Hex("#9be36b"), 1.4f, 0.24f);
                    break;

                case "frenzy": // Krug : charges démoniaques
                    // Three pulses 0.14 s apart, each glow 0.4 larger than the last.
                    for (int i = 0; i < 3; i++)
                    {
                        Glow(chest, Hex("#e25b3c"), 1.8f + i * 0.4f, 0.3f);
                        Flames(from, Hex("#ff5a3c"), Hex("#ffb347"), 8, 0.7f);
                        yield return Wait(0.14f);
                    }
                    GroundRing(from, Hex("#e25b3c"), 3.2f, 0.42f, false);
                    rig?.Shake(0.12f);
                    break;

                case "totem": // Zula : pulsations HoT
                    for (int i = 0; i < 3; i++)
                    {
                        // Rings alternate between two colours and grow by 0.9 each pulse.
                        GroundRing(to, i % 2 == 0 ? Hex("#9be36b") : Hex("#b27bff"), 2.8f + i * 0.9f, 0.42f, false);
                        Emit(_embersS, target + UnityEngine.Random.insideUnitSphere * 0.4f, Vector3.up * 1.4f, 0.6f,
                            i % 2 == 0 ? Hex("#9be36b") : Hex("#b27bff"), 0.8f);
                        yield return Wait(0.15f);
                    }
                    Pillar(to, Hex("#9be36b"), 1.3f, 3.2f, 0.6f);
                    Heal(to, Hex("#6dff9a"));
                    break;

                case "roar": // Gorbash : onde sismique
                    Glow(chest, Hex("#e25b3c"), 2f, 0.36f);
                    Radial(chest, 14, 4.5f, Hex("#fff3b0"), Hex("#ffd84a"), 0.3f);
                    for (int i = 0; i < 3; i++)
                    {
                        GroundRing(from, i % 2 == 0 ? Hex("#e25b3c") : Hex("#ffd84a"), 3f + i * 1.4f, 0.45f, false);
                        if (i == 0) { rig?.Shake(0.4f); rig?.Punch(0.2f); }
                        yield return Wait(0.11f);
                    }
                    break;

                case "toll": // Tibia : cloche + stèle
                    for (int i = 0; i < 4; i++)
                    {
                        // Four upright rings grow by 0.9 each, 0.14 s apart, using the view-facing
                        // ring system.
                        Emit(_ringV, chest + Vector3.up * 0.3f, Vector3.zero, 1.6f + i * 0.9f, i % 2 == 0 ? Hex("#d9c48a") : Hex("#b9a7ff"), 0.42f);
                        yield return Wait(0.14f);
                    }
                    Emit(_hexWall, target, Vector3.zero, 1.9f, Hex("#e6e0ff"), 0.45f);
                    Pillar(to, Hex("#b9a7ff"), 1.2f, 3f, 0.5f);
                    Sparkles(target, Hex("#b9a7ff"), 6);
                    break;

                case "wisp": // Lueur : orbes
                    Glow(chest, Hex("#b27bff"), 2f, 0.4f);
                    for (int i = 0; i < 3; i++)
                    {
                        // Three orbs 0.09 s apart, each with a higher arc. The last leaves at 0.18
                        // s and arrives at 0.48 s, just before the burst at 0.51 s.
                        Shoot(chest, dst.transform, 0.3f, i % 2 == 0 ? Hex("#b27bff") : Hex("#e6e0ff"), 0.6f + i * 0.4f, 0.32f);
                        yield return Wait(0.09f);
                    }
                    yield return Wait(0.24f);
                    Glow(target, Hex("#b27bff"), 2.4f, 0.36f);
                    Burst(target, Hex("#e6e0ff"), 12, 2f);
                    Flash(target, Hex("#b27bff"), 4f, 3.5f, 0.3f);
                    break;

                case "whirl": // Osric : cyclone
                    for (int i = 0; i < 16; i++)
                    {
                        // Sixteen sparks spaced over two turns around the caster, moving
                        // tangentially at 4.5, with a pause after every fourth.
                        float a = i / 16f * Mathf.PI * 4f;
                        var pos = chest + new Vector3(Mathf.Cos(a), -0.2f, Mathf.Sin(a)) * 1.3f;
                        Emit(_sparksBig, pos, new Vector3(-Mathf.Sin(a), 0.15f, Mathf.Cos(a)) * 4.5f, 0.1f,
                            i % 2 == 0 ? Hex("#b9a7ff") : Hex("#e6e0ff"), 0.3f);
                        if (i % 4 == 0) yield return Wait(0.03f);
                    }
                    Emit(_shards, chest, Vector3.up * 1.5f, 0.3f, Hex("#b27bff"), 0.6f);
                    GroundRing(from, Hex("#b27bff"), 3f, 0.4f, false);
                    break;

                case "hex": // Morwen : rune pourpre + effondrement de cible
                    Emit(_runeGround, to, Vector3.zero, 3.4f, Hex("#b27bff"), 0.75f);
                    yield return Wait(0.24f);
                    Glow(target, Hex("#8a3ad6"), 3f, 0.45f);
                    Pillar(to, Hex("#b27bff"), 1.2f, 4f, 0.35f);
                    Burst(target, Hex("#b27bff"), 16, 2.6f);
                    Emit(_shards, target, Vector3.up * 2f, 0.2f, Hex("#e6e0ff"), 0.7f);
                    Flash(target, Hex("#b27bff"), 4f, 4f, 0.3f);
                    rig?.Shake(0.15f);
                    break;

                case "bolt": // Rosa : trait + impact
                    Shoot(chest, dst.transform, 0.16f, Hex("#ffd84a"), 0.1f, 0.3f);
                    Trail(chest, target, Hex("#fff3b0"), 8, 0.16f);
                    yield return Wait(0.16f);
                    Pieces(_shard, target, new[] { Hex("#8a5a2b"), Hex("#c48a4a") }, 10, 2.8f, 0.6f, 5f);
                    GroundRing(to, Hex("#ffd84a"), 2.6f, 0.35f, false);
                    Fx.Impact(target, fwd, Hex("#ffd84a"), 1.4f);
                    Glow(target, Hex("#ffd84a"), 2.2f, 0.3f);
                    Flash(target, Hex("#ffd84a"), 4f, 4f, 0.25f);
                    rig?.Shake(0.22f);
                    break;

                case "spark": // Etincelle : flamme
                case "firespit": // Braisou (projectile plus gros)
                    // Both kinds share this sequence; only the projectile size differs, 0.8 versus
                    // 0.6.
                    Shoot(chest, dst.transform, 0.24f, Hex("#ff7a2a"), 0.5f, kind == "firespit" ? 0.8f : 0.6f);
                    Trail(chest, target, Hex("#ffb347"), 6, 0.24f);
                    yield return Wait(0.24f);
                    Explosion(target, Hex("#ff7a2a"), 1f);
                    Flames(to, Hex("#ff5a3c"), Hex("#ffd84a"), 12, 1f);
                    break;

                case "emberdash": // Vyrr : traînée de braises
                    // Eleven embers cover both endpoints, since i runs 0 to 10 inclusive, laying a
                    // line from caster to target.
                    for (int i = 0; i <= 10; i++)
                        Emit(_embersS, Vector3.Lerp(chest, target, i / 10f) + UnityEngine.Random.insideUnitSphere * 0.15f, Vector3.up * 0.8f, 0.3f, Hex("#ff7a2a"), 0.6f);
                    yield return Wait(0.12f);
                    // Three parallel slashes at −0.18, 0 and +0.18 height, all angled 20 degrees
                    // off forward.
                    for (int y = -1; y <= 1; y++)
                        Slash(target + Vector3.up * y * 0.18f, Quaternion.Euler(0, 20, 0) * fwd, Hex("#ffb347"), 1f);
                    Flames(to, Hex("#ff5a3c"), Hex("#ffb347"), 8, 0.6f);
                    break;

                case "dive": // Zephyr : plongeon + explosion
                    // The projectile starts 8 units above and beside the target with no arc, so it
                    // drops in a straight line over 0.36 s.
                    Shoot(to + new Vector3(-2f, 8f, -1f), dst.transform, 0.36f, Hex("#ff7a2a"), 0f, 0.8f);
                    Trail(to + new Vector3(-2f, 8f, -1f), target, Hex("#ffb347"), 10, 0.36f);
                    yield return Wait(0.36f);
                    Explosion(target, Hex("#ff7a2a"), 1.5f);
                    Pillar(to, Hex("#ff9a3c"), 1.6f, 6f, 0.3f);
                    Flames(to, Hex("#ff5a3c"), Hex("#ffd84a"), 16, 1.6f);
                    GroundRing(to, Hex("#ff7a2a"), 4.5f, 0.5f, false);
                    rig?.Shake(0.45f); rig?.Punch(0.3f);
                    break;

                case "inferno": // Ignar : vague de feu
                    for (int i = 0; i < 18; i++)
                    {
                        // Eighteen embers sweep forward within ±18 degrees, pausing every sixth to
                        // form short waves.
                        var v = Quaternion.Euler(0f, UnityEngine.Random.Range(-18f, 18f), 0f) * fwd;
                        Emit(_embersS, chest + v * 0.5f, v * UnityEngine.Random.Range(4f, 6f) + Vector3.up * 0.2f,
                            UnityEngine.Random.Range(0.3f, 0.55f), i % 3 == 0 ? Hex("#ffd84a") : Hex("#ff6a2a"), 0.45f);
                        if (i % 6 == 0) yield return Wait(0.03f);
                    }
                    yield return Wait(0.2f);
                    GroundRing(to, Hex("#ff6a2a"), 4.4f, 0.6f, false);
                    Flames(to, Hex("#ff5a3c"), Hex("#ffd84a"), 18, 1.6f);
                    Flash(target, Hex("#ff6a2a"), 6f, 6f, 0.4f);
                    Emit(_hexWall, chest, Vector3.zero, 2.4f, Hex("#ffd84a"), 0.5f);
                    rig?.Shake(0.3f);
                    break;

                case "coalburst": // Charbonnet : explosion
                    Explosion(target, Hex("#ff5a1a"), 1f);
                    Pieces(_shard, target, new[] { Hex("#2b2b2b"), Hex("#ff5a1a") }, 12, 3f, 0.7f, 5f);
                    rig?.Shake(0.2f);
                    break;

                case "shell": // Tétou : carapace
                    Emit(_hexWall, chest, Vector3.zero, 2.4f, Hex("#4fd1c5"), 0.6f);
                    Emit(_hexGround, from, Vector3.zero, 2.6f, Hex("#4fd1c5"), 0.6f);
                    Pillar(from, Hex("#4fd1c5"), 1.5f, 3f, 0.55f);
                    Sparkles(chest, Hex("#c8fff7"), 6);
                    break;

                case "flowerheal": // Fleurette : guérison florale
                    Glow(target, Hex("#ffb3d9"), 2.6f, 0.6f);
                    Pillar(to, Hex("#ffb3d9"), 1.3f, 3.2f, 0.6f);
                    GroundRing(to, Hex("#ffb3d9"), 3.4f, 0.6f, true);
                    Pieces(_petal, target, new[] { Hex("#ffb3d9"), Hex("#fff0f6"), Hex("#ffd84a") }, 14, 1.4f, 0.9f, -0.4f);
                    Heal(to, Hex("#6dff9a"));
                    break;

                case "gust": // Zipzip : tourbillon
                    for (int i = 0; i < 3; i++)
                    {
                        Slash(target + Vector3.up * (i - 1) * 0.2f, Quaternion.Euler(0, i * 25 - 25, 0) * fwd, Hex("#e8fff0"), 1.1f);
                        yield return Wait(0.05f);
                    }
                    Streaks(target, fwd, 1f, Hex("#c8ffd8"), 10, 4f, 0.25f);
                    break;

                case "bubble": // Coraline : bulle
                    Emit(_hexWall, target, Vector3.zero, 2.2f, Hex("#7fd0ff"), 0.7f);
                    Pillar(to, Hex("#7fd0ff"), 1.3f, 3f, 0.55f);
                    for (int i = 0; i < 10; i++)
                        Emit(_heal, target + UnityEngine.Random.insideUnitSphere * 0.5f, Vector3.up * UnityEngine.Random.Range(0.6f, 1.4f), 0.12f, Hex("#c8ecff"), 0.8f);
                    break;

                case "stomp": // Souchon : sabot + fontaine
                    // The slam is centred 0.8 ahead along the caster's facing rather than toward
                    // the target.
                    Fx.GroundSlam(from + src.transform.forward * 0.8f, 1f, Hex("#c48a4a"));
                    GroundRing(from, Hex("#c48a4a"), 4.4f, 0.5f, false);
                    Pillar(from, Hex("#9cff9a"), 1.4f, 3f, 0.5f);
                    Heal(from, Hex("#6dff9a"));
                    Pieces(_leaf, chest, new[] { Hex("#7fd36b"), Hex("#4fa34a") }, 10, 1.8f, 0.9f, 0.5f);
                    rig?.Shake(0.3f);
                    break;

                case "zap": // Zappie : double éclair
                    Bolt(chest, target, Hex("#fff36b"), 0.2f);
                    yield return Wait(0.06f);
                    // A thinner white bolt follows 0.06 s later on a freshly jittered path, so the
                    // two strikes do not overlap.
                    Bolt(chest, target, Hex("#ffffff"), 0.14f);
                    Glow(target, Hex("#fff36b"), 2f, 0.3f);
                    Streaks(target, Vector3.up, 6.3f, Hex("#fff9c4"), 10, 2.6f, 0.25f);
                    Flash(target, Hex("#fff36b"), 5f, 3.5f, 0.2f);
                    break;

                default: // générique : impact dans la couleur de l'élément
                    // Enemy targets get an impact in the element colour; allies and untargeted
                    // casts get a heal.
                    if (hasTarget && dst.Team != src.Team) Fx.Impact(target, fwd, c, 1f);
                    else Heal(to, c);
                    break;
            }
        }

        /// <summary>
        /// Same 0.03 floor height as the ring positions elsewhere.
        /// </summary>
        static Vector3 Ground(Vector3 p) { return new Vector3(p.x, 0.03f, p.z); }
        static Color Hex(string h)
        {
            // An unparsable string gives magenta, so a bad colour shows up on screen instead of
            // failing.
            return ColorUtility.TryParseHtmlString(h, out var c) ? c : Color.magenta;
        }

        /// <summary>
        /// A new wait object is made for each call.
        /// </summary>
        static WaitForSeconds Wait(float s) { return new WaitForSeconds(s); }

        // Emission unitaire sur les systèmes de compétence.
        void Glow(Vector3 p, Color c, float size, float life) { Emit(_glowS, p, Vector3.zero, size, c, life); }

        void Pillar(Vector3 ground, Color c, float width, float height, float life)
        {
            // The column is centred at half its height so its base sits on the floor. startSize3D
            // is needed because the width and height differ; it works only because BuildSkills
            // enables 3D size on this system.
            var p = new ParticleSystem.EmitParams
            {
                position = new Vector3(ground.x, height * 0.5f, ground.z),
                velocity = Vector3.zero,
                startSize3D = new Vector3(width, height, 1f),
                startColor = c,
                startLifetime = life,
                applyShapeToPosition = false
            };
            _pillar.Emit(p, 1);
        }

        void GroundRing(Vector3 p, Color c, float size, float life, bool rune = false)
        {
            // The rune flag swaps the plain ring for the rune circle texture at the same size and
            // lifetime.
            Emit(rune ? _runeGround : _ringS, p, Vector3.zero, size, c, life);
        }

        void Sparkles(Vector3 p, Color c, int n)
        {
            // Count is re-evaluated on each pass, but its inputs do not change inside the loop, so
            // the total is fixed.
            for (int i = 0; i < Count(n); i++)
                Emit(_heal, p + UnityEngine.Random.insideUnitSphere * 0.5f, Vector3.up * UnityEngine.Random.Range(0.4f, 1.2f),
                    UnityEngine.Random.Range(0.08f, 0.14f), c, UnityEngine.Random.Range(0.5f, 0.9f));
        }

        void Burst(Vector3 p, Color c, int n, float speed)
        {
            for (int i = 0; i < Count(n); i++)
                Emit(_sparksS, p, UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.6f, 1.2f),
                    UnityEngine.Random.Range(0.05f, 0.09f), c, UnityEngine.Random.Range(0.25f, 0.4f));
        }

        void Radial(Vector3 p, int n, float speed, Color a, Color b, float life)
        {
            // Unlike most helpers, this spoke burst skips Count, so it always emits exactly n
            // particles.
            for (int i = 0; i < n; i++)
            {
                // Spokes are evenly spaced with a slight upward tilt of 0.15. For example, n = 10
                // puts them 36 degrees apart.
                float ang = i / (float)n * Mathf.PI * 2f;
                Emit(_sparksBig, p, new Vector3(Mathf.Cos(ang), 0.15f, Mathf.Sin(ang)) * speed, 0.1f, i % 2 == 0 ? a : b, life);
            }
        }

        void Streaks(Vector3 p, Vector3 dir, float spread, Color c, int n, float speed, float life)
        {
            for (int i = 0; i < Count(n); i++)
            {
                // The spread is multiplied by 30 to give degrees of random pitch and yaw around
                // dir. For example, a spread of 1 tilts up to ±30 degrees.
                var v = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread) * 30f, UnityEngine.Random.Range(-spread, spread) * 30f, 0f) * dir;
                // Any spread above 3 discards the cone and uses a random direction.
                if (spread > 3f) v = UnityEngine.Random.onUnitSphere; // toutes directions
                Emit(_sparksS, p, v.normalized * speed * UnityEngine.Random.Range(0.6f, 1.2f), 0.07f, c, life * UnityEngine.Random.Range(0.7f, 1.2f));
            }
        }

        void Trail(Vector3 a, Vector3 b, Color c, int n, float duration)
        {
            for (int i = 1; i <= n; i++)
            {
                // Only interior points are used, t = i / (n + 1), so nothing spawns exactly at
                // either end.
                float t = i / (float)(n + 1);
                // Lifetimes grow along the path: 0.25 + duration × i / n. For example, with n = 8
                // and 0.2 s, the first ember lives 0.275 s and the last 0.45 s, so the trail near
                // the target lingers.
                Emit(_embersS, Vector3.Lerp(a, b, t), Vector3.up * 0.5f, 0.18f, c, 0.25f + duration * i / n);
            }
        }

        void Pieces(ParticleSystem ps, Vector3 p, Color[] colors, int n, float speed, float life, float gravityUp)
        {
            for (int i = 0; i < Count(n); i++)
            {
                // gravityUp adds a flat vertical kick of gravityUp × 0.3; negative values, as in
                // flowerheal, push the pieces downward.
                var v = UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.4f, 1.1f) + Vector3.up * gravityUp * 0.3f;
                // Colours cycle through the array in order, and each piece gets a random spin
                // angle.
                Emit(ps, p, v, UnityEngine.Random.Range(0.12f, 0.2f), colors[i % colors.Length], life * UnityEngine.Random.Range(0.8f, 1.2f), UnityEngine.Random.Range(0f, 360f));
            }
        }

        void Flames(Vector3 ground, Color a, Color b, int n, float radius)
        {
            for (int i = 0; i < Count(n); i++)
            {
                // Flames start in a disc of the given radius, 0.1 above the floor, and rise at 1.2
                // to 2.2.
                var o = UnityEngine.Random.insideUnitCircle * radius;
                Emit(_embersS, ground + new Vector3(o.x, 0.1f, o.y), Vector3.up * UnityEngine.Random.Range(1.2f, 2.2f),
                    UnityEngine.Random.Range(0.25f, 0.45f), i % 3 == 0 ? b : a, UnityEngine.Random.Range(0.4f, 0.7f));
            }
        }

        // Explosion standard.
        void Explosion(Vector3 p, Color c, float power)
        {
            // Every part scales with power: the glow is 2.4 × power and the ring 3.2 × power.
            Glow(p, c, 2.4f * power, 0.38f);
            // The base count is rounded before Burst applies Count. For example, power 1.5 gives
            // 24 sparks at speed 5.1.
            Burst(p, c, Mathf.RoundToInt(16 * power), 3.4f * power);
            for (int i = 0; i < Count(10 * power); i++)
                Emit(_dust, p + UnityEngine.Random.insideUnitSphere * 0.3f, UnityEngine.Random.onUnitSphere * 1.2f + Vector3.up * 0.6f,
                    UnityEngine.Random.Range(0.5f, 0.9f), new Color(0.35f, 0.33f, 0.32f, 0.8f), UnityEngine.Random.Range(0.6f, 1f));
            // The shock ring is dropped to floor height under the explosion point.
            Emit(_ringS, Ground(p), Vector3.zero, 3.2f * power, c, 0.42f);
            Flash(p, c, 6f * power, 5f, 0.3f);
        }

        void Slash(Vector3 p, Vector3 dir, Color c, float radius)
        {
            // right is the horizontal perpendicular to dir, and the slash is drawn along it.
            var right = Vector3.Cross(Vector3.up, dir).normalized;
            for (int i = 0; i < 12; i++)
            {
                // t runs from −0.5 to 0.5 across the 12 points.
                float t = i / 11f - 0.5f;
                // The arc height (0.25 − t²) × 0.8 peaks at 0.2 in the middle and is 0 at the
                // ends.
                Vector3 pos = p + right * t * radius * 1.6f + Vector3.up * ((0.25f - t * t) * 0.8f);
                // Points move sideways at speed 6 with a little forward push. Size goes from 0.12
                // at the centre down to 0.07 at the tips.
                Emit(_sparksBig, pos, right * 6f + dir * 1.5f, 0.07f + 0.05f * (1f - Mathf.Abs(t) * 2f), c, 0.18f);
            }
        }

        void Bolt(Vector3 from, Vector3 to, Color c, float life)
        {
            // Reuses the first hidden line, otherwise makes a new one.
            var lr = _bolts.Find(b => !b.gameObject.activeSelf) ?? NewBolt();
            lr.positionCount = 12;
            // side is perpendicular to the bolt. A near-vertical bolt gives a near-zero cross
            // product, so Vector3.right is used instead.
            Vector3 side = Vector3.Cross((to - from).normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                // Both endpoints are fixed and the ten inner points get random sideways and
                // vertical offsets, giving the zigzag.
                Vector3 jitter = i == 0 || i == 11 ? Vector3.zero : side * UnityEngine.Random.Range(-0.35f, 0.35f) + Vector3.up * UnityEngine.Random.Range(-0.2f, 0.2f);
                lr.SetPosition(i, Vector3.Lerp(from, to, t) + jitter);
            }
            lr.startColor = lr.endColor = c;
            lr.gameObject.SetActive(true);
            // Hiding after life seconds is what returns the line to the reuse pool.
            StartCoroutine(Hide(lr.gameObject, life));
        }

        LineRenderer NewBolt()
        {
            // New lines start hidden and are registered in _bolts straight away, so Bolt can find
            // them later.
            var go = new GameObject("Eclair");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = _boltMat;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.14f), new Keyframe(1f, 0.08f));
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            go.SetActive(false);
            _bolts.Add(lr);
            return lr;
        }

        // Lumière ponctuelle — pool borné de 4 sources, coupée en qualité mobile.
        void Flash(Vector3 p, Color c, float intensity, float range, float life)
        {
            // No point lights are used at Low quality.
            if (Quality.Current == Quality.Tier.Low) return;
            // Reuses the first light that is not active.
            Light l = _lights.Find(x => !x.gameObject.activeSelf);
            if (l == null)
            {
                // With four lights all busy, the flash is skipped rather than making a fifth.
                if (_lights.Count >= 4) return;
                var go = new GameObject("Lumiere");
                go.transform.SetParent(transform, false);
                l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                go.SetActive(false);
                _lights.Add(l);
            }
            // The light sits 0.3 above the point. Intensity and range are boosted by 2.5× and 1.3×
            // over the values passed in.
            l.transform.position = p + Vector3.up * 0.3f;
            intensity *= 2.5f;
            range *= 1.3f;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.gameObject.SetActive(true);
            // The fade starts from the boosted intensity, and only a light whose fade has ended is
            // inactive and reusable, so no two fades drive the same light.
            StartCoroutine(FadeLight(l, intensity, life));
        }

        static IEnumerator FadeLight(Light l, float from, float life)
        {
            // Intensity falls linearly to zero over life using frame time. A life of 0 skips the
            // loop and hides the light at once.
            for (float t = 0f; t < life; t += Time.deltaTime)
            {
                l.intensity = from * (1f - t / life);
                yield return null;
            }
            l.gameObject.SetActive(false);
        }

        /// <summary>
        /// Waits in scaled time, then hides the object so its pool can reuse it.
        /// </summary>
        static IEnumerator Hide(GameObject go, float after) { yield return new WaitForSeconds(after); go.SetActive(false); }

        // ---------------------------------------------------------------
        //  Catalogue d'effets par compétence.
        // ---------------------------------------------------------------

        // ID d'unité → modèle d'effet.
        static readonly Dictionary<string, string> Signature = new Dictionary<string, string>
        {
            { "pip", "aegis" }, { "tordin", "bulwark" }, { "elinor", "royal" },
            { "aube", "sunburst" }, { "lila", "leafvolley" }, { "fougere", "bloom" }, { "saule", "thorns" }, { "ylvane", "roots" },
            { "brokk", "slam" }, { "gunda", "cannon" }, { "runar", "runestrike" }, { "grik", "backstab" }, { "krug", "frenzy" },
            { "zula", "totem" }, { "gorbash", "roar" }, { "tibia", "toll" },
            { "lueur", "wisp" }, { "osric", "whirl" }, { "morwen", "hex" }, { "rosa", "bolt" }, { "etincelle", "spark" },
            { "vyrr", "emberdash" }, { "zephyr", "dive" }, { "ignar", "inferno" }, { "braisou", "firespit" }, { "charbonnet", "coalburst" },
            { "tetou", "shell" }, { "fleurette", "flowerheal" }, { "zipzip", "gust" }, { "coraline", "bubble" }, { "souchon", "stomp" },
            { "zappie", "zap" }
        };

        /// <summary>
        /// The lightning material, built at the end of BuildSkills.
        /// </summary>
        Material _boltMat;
        /// <summary>
        /// Skill-only variants of glow, ring, sparks and embers, plus the column system.
        /// </summary>
        ParticleSystem _glowS, _ringS, _sparksS, _embersS, _pillar;
        /// <summary>
        /// Spinning flat pieces used by Pieces.
        /// </summary>
        ParticleSystem _leaf, _petal, _coin, _shard;
        /// <summary>
        /// Floor and wall decals, vertical rings and the gravity-free stretched streaks.
        /// </summary>
        ParticleSystem _hexWall, _hexGround, _runeGround, _ringV, _sparksBig;

        /// <summary>
        /// Must run after the basic textures exist, which is why Build calls it last.
        /// </summary>
        void BuildSkills()
        {
            var add = Resources.Load<Material>("Materials/FxAdd");
            var alpha = Resources.Load<Material>("Materials/FxAlpha");

            // Systèmes de compétence (World, non bouclés).
            _glowS = System("FlashComp", Mat(add, TexSoft, 2.6f), ParticleSystemRenderMode.Billboard, 0f, Fade(0f, 0.25f), Curve(0.6f, 1.25f));
            // Same ring texture as the basic system, but brighter.
            _ringS = System("AnneauComp", Mat(add, TexRing, 2.6f), ParticleSystemRenderMode.HorizontalBillboard, 0f, Fade(0f, 0.2f), Curve(0.15f, 1f, true));
            _sparksS = System("EtincellesComp", Mat(add, TexStreak, 3f), ParticleSystemRenderMode.Stretch, 1.6f, Fade(0f, 0.7f), Curve(1.4f, 0.3f));
            _embersS = System("BraisesComp", Mat(add, TexSoft, 2.8f), ParticleSystemRenderMode.Billboard, -0.1f, Fade(0.1f, 0.4f), Curve(0.9f, 1.3f));

            // Colonnes : billboards verticaux, taille 3D par particule.
            var pillarTex = Radial2(64, (x, y) => Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(x)), 2.5f) * Mathf.Clamp01((1f - y) * 0.9f) * Mathf.Clamp01((y + 1f) * 3f));
            // Pillar texture: brightest at the vertical centre line, falling to zero at the top,
            // with a quick fade in over the bottom sixth (y from −1 to −2/3).
            _pillar = System("Colonne", Mat(add, pillarTex, 2.4f), ParticleSystemRenderMode.VerticalBillboard, 0f, Fade(0.08f, 0.45f), Curve(0.7f, 1f, true));
            // Enables the per-axis start size that Pillar relies on for width and height.
            var main = _pillar.main; main.startSize3D = true;

            // Pétales et feuilles : quads plats en rotation.
            var leafTex = Radial2(64, (x, y) => Mathf.Clamp01((1f - Mathf.Sqrt(x * x * 3.2f + y * y * 0.9f)) * 4f) * (Mathf.Abs(x) < 0.05f && y < 0.7f ? 0.7f : 1f));
            // Petal: an ellipse shifted down by 0.25, stretched more above its centre than below,
            // with a sharp edge.
            var petalTex = Radial2(64, (x, y) => Mathf.Clamp01((0.95f - Mathf.Sqrt(x * x * 2.2f + Mathf.Pow(y + 0.25f, 2) * (y > -0.25f ? 1.6f : 0.7f))) * 4f));
            // Coin: a sharp disc of radius 0.9 with a dimmer band between r 0.62 and 0.74 drawn as
            // a rim.
            var coinTex = Radial2(64, (x, y) => { float r = Mathf.Sqrt(x * x + y * y); return Mathf.Clamp01((0.9f - r) * 8f) * (r > 0.62f && r < 0.74f ? 0.55f : 1f); });
            // Shard: a sharp-edged pointed shape whose upper edge narrows with |x| toward a tip.
            var shardTex = Radial2(64, (x, y) => Mathf.Clamp01((Mathf.Min(Mathf.Min(y + 0.7f, 0.8f - y - Mathf.Abs(x) * 2.2f), 1f)) * 6f));
            // Leaf texture: a narrow ellipse whose thin central strip is dimmed to 0.7 below y =
            // 0.7 as a midrib. Leaves fall gently, with gravity 0.25 and drag 1.5.
            _leaf = System("Feuilles", Mat(alpha, leafTex, 1f), ParticleSystemRenderMode.Billboard, 0.25f, Fade(0f, 0.75f), Curve(1f, 0.8f), drag: 1.5f);
            _petal = System("Petales", Mat(alpha, petalTex, 1f), ParticleSystemRenderMode.Billboard, -0.05f, Fade(0.05f, 0.7f), Curve(1f, 0.7f), drag: 1.2f);
            _coin = System("Pieces", Mat(add, coinTex, 1.4f), ParticleSystemRenderMode.Billboard, 1.6f, Fade(0f, 0.8f), Curve(1f, 0.9f));
            _shard = System("Eclats2", Mat(alpha, shardTex, 1f), ParticleSystemRenderMode.Billboard, 1.4f, Fade(0f, 0.8f), Curve(1f, 0.6f));

            // Sols : hexagone, couronne sol, runes.
            var hexTex = Radial2(128, (x, y) => { float d = HexDist(x, y); return Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.07f) + Mathf.Clamp01(0.82f - d) * 0.25f; });
            // The rune circle uses a larger 256 texture so its thin lines keep their detail.
            var runeTex = Radial2(256, RuneCircle);
            // The same hex texture is used twice: once facing the camera as a wall, once lying
            // flat as a floor mark.
            _hexWall = System("BouclierHex", Mat(add, hexTex, 1.8f), ParticleSystemRenderMode.Billboard, 0f, Fade(0.08f, 0.6f), Curve(0.6f, 1f, true));
            _hexGround = System("SolHex", Mat(add, hexTex, 1.6f), ParticleSystemRenderMode.HorizontalBillboard, 0f, Fade(0.05f, 0.6f), Curve(0.5f, 1f, true));
            _runeGround = System("Runes", Mat(add, runeTex, 2.6f), ParticleSystemRenderMode.HorizontalBillboard, 0f, Fade(0.1f, 0.7f), Curve(0.7f, 1f, true));
            _ringV = System("Ondes", Mat(add, TexRing, 1.6f), ParticleSystemRenderMode.Billboard, 0f, Fade(0f, 0.2f), Curve(0.3f, 1f, true));
            _sparksBig = System("Traits", Mat(add, TexStreak, 2.4f), ParticleSystemRenderMode.Stretch, 0f, Fade(0f, 0.6f), Curve(1f, 0.4f));
            var sr = _sparksBig.GetComponent<ParticleSystemRenderer>();
            // The streaks stretch more with length and less with speed than the basic sparks.
            sr.velocityScale = 0.05f; sr.lengthScale = 2.2f;

            // Les impacts s'élargissent plus que les particules : on agrandit la forme dans le temps.
            foreach (var ps in new[] { _runeGround, _ringV, _glowS, _ringS, _sparksS, _embersS })
            {
                // sizeMultiplier scales the whole size curve. For example, Curve(0.15, 1, true)
                // then ends at 1.5 times the emitted size.
                var sol = ps.sizeOverLifetime; sol.sizeMultiplier = 1.5f;
            }
            foreach (var ps in new[] { _hexWall, _hexGround })
            {
                // The hex shapes grow only slightly past their emitted size.
                var sol = ps.sizeOverLifetime; sol.sizeMultiplier = 1.1f;
            }
            // Feuilles, pétales, pièces et éclats tournoient.
            foreach (var ps in new[] { _leaf, _petal, _coin, _shard })
            {
                // Each particle gets a random spin rate between −6 and 6, radians per second in
                // the scripting API.
                var ro = ps.rotationOverLifetime; ro.enabled = true; ro.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            }

            _boltMat = Mat(add, TexSoft, 3f);
            // The soft texture set by Mat is replaced with plain white, so the lightning line is
            // solid along its width.
            _boltMat.SetTexture("_BaseMap", Texture2D.whiteTexture);
        }

        static float HexDist(float x, float y)
        {
            x = Mathf.Abs(x); y = Mathf.Abs(y);
            // Hexagonal distance: taking the max of |y| and the projection on the 30-degree edge
            // normal gives iso-lines shaped as hexagons. For example, (1, 0) gives 0.866 and (0,
            // 1) gives 1.
            return Mathf.Max(x * 0.866f + y * 0.5f, y);
        }

        // Cercle runique : deux anneaux, pentagramme et graduations.
        static float RuneCircle(float x, float y)
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float v = 0f;
            // Two thin rings, at radius 0.9 (half width 0.025) and 0.74 (half width 0.018), each
            // with a linear edge falloff.
            v = Mathf.Max(v, Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.025f));
            v = Mathf.Max(v, Mathf.Clamp01(1f - Mathf.Abs(r - 0.74f) / 0.018f));
            for (int i = 0; i < 5; i++)
            {
                // Each pentagram edge joins vertices 144 degrees apart on the inner ring, starting
                // from the top, so five segments draw the star.
                float a = Mathf.PI / 2f + i * (Mathf.PI * 4f / 5f);
                float b = Mathf.PI / 2f + (i + 1) * (Mathf.PI * 4f / 5f);
                var p1 = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.74f;
                var p2 = new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * 0.74f;
                v = Mathf.Max(v, Mathf.Clamp01(1f - SegDist(new Vector2(x, y), p1, p2) / 0.018f));
            }
            float ang = Mathf.Atan2(y, x);
            // seg is the position within each of 24 equal sectors, from 0 to 1.
            float seg = Mathf.Repeat(ang * 24f / (Mathf.PI * 2f), 1f);
            // Tick marks fill the first 18% of each sector between the two rings at alpha 0.8.
            if (r > 0.76f && r < 0.88f && seg < 0.18f) v = Mathf.Max(v, 0.8f);
            return v;
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps to its ends before measuring the distance.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
