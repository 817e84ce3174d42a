/*
 * Animates one creature without an Animator: callers give orders such as moving, leaping,
 * carrying, striking, getting hurt or dying, and these only set timers, goals and targets that
 * Update consumes each frame. Update runs in a fixed order: an impact freeze can skip the whole
 * frame, then timers tick, Move sets the root position and picks the locomotion clip from measured
 * speed, Face turns the root, and Pose offsets, rotates and scales the child model around its
 * spawn pose. Clip and ClipSpeed expose the result by priority: death, then stun, then a running
 * gesture, then locomotion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mibera
{
    /// <summary>Avatar 3D d'une créature : plateau, banc, combat rejoué, podium et bancs de mesure.
    /// Pas d'Animator : un clip est un état (nom, vitesse, minuterie) que la vue joue elle-même
    /// sur la transform de son modèle. La racine porte la position logique et le cap ; le modèle
    /// enfant porte les gestes (fente, recul, écrasement, sauts de joie).</summary>
    public sealed class UnitView : MonoBehaviour
    {
        const float TurnRate = 540f;  // °/s : un demi-tour prend 1/3 s, jamais une volte sèche

        public int Id;
        public string HeroId;
        public int Team;
        public bool Mine;
        public int Stars;
        public int MaxHp, Hp, MaxMana, Mana, Shield;
        public Color Element;
        public bool Ranged;
        public bool ShowBar = true;
        public List<int> Items = new List<int>();
        /// <summary>
        /// When the unit is neither aiming nor walking, Face turns toward Foe; with no Foe it
        /// returns to the rest yaw set by Place.
        /// </summary>
        public Transform Foe;

        public HeroRig Rig { get; private set; }
        public Transform Target { get; private set; }
        public bool Alive => !_dead;
        /// <summary>
        /// True only while the leap is still in flight; _leap itself stays set after landing until
        /// the next Go clears it.
        /// </summary>
        public bool Leaping => _leap && _moveLeft > 0f;
        public bool Stunned => _stunned && !_dead;
        public Vector3 Goal => _goal;
        public float RecoilAmount => _recoil.magnitude;
        public float SquashAmount => _squash;
        public string Clip => _dead ? "death" : _stunned ? "stun" : _actLeft > 0f ? _act : _loco;
        public float ClipSpeed => _dead || _actLeft > 0f ? 1f : _stunned ? 0f : _locoSpeed;
        /// <summary>
        /// Scales with the root's Y scale: at scale 2 the chest sits 1.1 above the root position.
        /// </summary>
        public Vector3 Chest => transform.position + Vector3.up * (0.55f * transform.localScale.y);
        /// <summary>
        /// With no HeroRig or no right hand, falls back to a point ahead of the chest, 0.3 times
        /// the root's depth scale.
        /// </summary>
        public Vector3 WeaponTip => Rig != null && Rig.HandR != null ? Rig.HandR.position
            : Chest + transform.forward * (0.3f * transform.localScale.z);

        /// <summary>
        /// The model's local pose from the prefab; Pose rebuilds the model transform from it every
        /// frame, so gesture offsets never accumulate.
        /// </summary>
        Transform _model;
        Vector3 _modelPos, _modelScale;
        Quaternion _modelRot;

        /// <summary>
        /// _from and _goal bound the current move, _last is the previous frame's position used to
        /// measure speed, and _recoil is a world-space push that Pose decays.
        /// </summary>
        Vector3 _from, _goal, _last, _recoil;
        /// <summary>
        /// The cell after _goal, which Face looks toward once the unit is almost on its goal.
        /// </summary>
        Vector3? _next;
        float _moveLen, _moveLeft, _arc;
        bool _chained, _leap, _drop, _carry;

        /// <summary>
        /// _act is the one-shot gesture and _loco the clip chosen from speed; the gesture shows
        /// only while _actLeft is positive.
        /// </summary>
        string _act = "", _loco = "idle", _appearClip = "spawn";
        float _actLen, _actLeft, _locoSpeed = 1f;
        /// <summary>
        /// _grown runs from 0 to 1 during the appear pop; a negative _cheerIn means no celebration
        /// is pending.
        /// </summary>
        float _appearIn, _grown = 1f, _cheerIn = -1f;
        /// <summary>
        /// A negative _size means no target size, so Update leaves the scale alone until SetSize;
        /// _squash 1 is the rest shape.
        /// </summary>
        float _yaw, _restYaw, _speed, _phase, _freeze, _power, _powerLen, _size = -1f, _squash = 1f, _dieT;
        int _strikes;
        bool _dead, _stunned;

        /// <summary>
        /// Builds an empty root carrying this component and puts the prefab under it as the model,
        /// so root scale and heading apply to the whole model while Pose moves only the child.
        /// </summary>
        public static UnitView Spawn(GameObject prefab, Transform parent, int team, Color rimTint)
        {
            var go = new GameObject(prefab.name);
            go.transform.SetParent(parent, false);
            var v = go.AddComponent<UnitView>();
            v.Team = team;
            v._model = Instantiate(prefab, go.transform).transform;
            v.Rig = v._model.GetComponent<HeroRig>();
            v._modelPos = v._model.localPosition;
            v._modelRot = v._model.localRotation;
            v._modelScale = v._model.localScale;
            go.transform.localScale = Vector3.one * Models.Scale(1, false);
            // Chaque vue garde ses matériaux : le liseré d'équipe ne doit pas teinter les autres.
            foreach (var r in v._model.GetComponentsInChildren<Renderer>(true))
            {
                var m = new Material(r.sharedMaterial);
                m.SetColor("_RimColor", rimTint);
                m.SetFloat("_RimStrength", 0.55f);
                r.sharedMaterial = m;
            }
            return v;
        }

        /// <summary>
        /// Teleports without a move: setting _from, _goal and _last together means Move measures no
        /// step, and zeroing _speed makes the next frame pick idle; the yaw also becomes the rest
        /// yaw Face returns to.
        /// </summary>
        public void Place(Vector3 pos, float yawDeg)
        {
            transform.position = _from = _goal = _last = pos;
            _yaw = _restYaw = yawDeg;
            transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            _moveLeft = 0f;
            _speed = 0f;
            _carry = false;
        }

        /// <summary>
        /// Restarts the pop: with _grown at 0, Pose gives the model scale 0, so it stays hidden
        /// until the delay runs out.
        /// </summary>
        public void Appear(float delay, string clip = "spawn")
        {
            // Déjà visible et rien à attendre : pas de second jaillissement.
            if (delay <= 0f && _grown >= 1f) return;
            _appearIn = delay;
            _appearClip = clip;
            _grown = 0f;
        }

        /// <summary>
        /// Without snap, Update moves the uniform scale toward the target at 2.5 per second, so
        /// going from 1 to 1.5 takes 0.2 s.
        /// </summary>
        public void SetSize(float scale, bool snap)
        {
            _size = scale;
            if (snap) transform.localScale = Vector3.one * scale;
        }

        public void MoveTo(Vector3 to, float seconds, bool chained = false, Vector3? next = null)
        {
            // These are stored even when the call is ignored below, so a caller can change pacing
            // or the next cell without restarting the step.
            _chained = chained;
            _next = next;
            // Le solveur renvoie la même case à chaque image : le pas en cours continue.
            if ((to - _goal).sqrMagnitude < 1e-4f && !_carry
                && (_moveLeft > 0f || (transform.position - to).sqrMagnitude < 1e-4f)) return;
            Go(to, seconds);
        }

        public void Leap(Vector3 landing, float seconds)
        {
            // Go clears _leap, so the flag must be set after it; the arc is the peak height, 0.6 +
            // 0.12 × 5 = 1.2 for a 5 m leap.
            Go(landing, seconds);
            _leap = true;
            _arc = 0.6f + 0.12f * Vector3.Distance(_from, landing);
            Act("leap", seconds);
        }

        /// <summary>
        /// Ends any move and enters carry mode: Move eases toward a point 0.55 above the current
        /// position, Face stops turning and no foot is locked.
        /// </summary>
        public void Lift()
        {
            _carry = true;
            _moveLeft = 0f;
            _goal = transform.position + Vector3.up * 0.55f;
        }

        /// <summary>
        /// Only changes the followed point; Move closes 1 − e^(−18·dt) of the gap each frame, about
        /// 26% at 60 fps.
        /// </summary>
        public void Carry(Vector3 world)
        {
            _carry = true;
            _goal = world;
        }

        public void Drop(Vector3 world)
        {
            // Chute libre (g = 25 m/s²) depuis la hauteur courante, plancher pour un glissé au ras du sol.
            float h = Mathf.Max(0f, transform.position.y - world.y);
            // From 1.25 above the landing point, sqrt(2 × 1.25 / 25) gives about 0.32 s; _drop is
            // set after Go because Go clears it, and the move ends carry mode.
            Go(world, Mathf.Max(0.14f, Mathf.Sqrt(2f * h / 25f)));
            _drop = true;
        }

        public void SetStunned(bool on) => _stunned = on;

        public void Celebrate(float delay) => _cheerIn = delay;

        public void Cheer(string clip) => Act(clip, 1.6f);

        public void Windup(Transform target, float seconds) => Act("windup", seconds, target);

        /// <summary>
        /// Non-critical strikes alternate between two clips through _strikes, which only they
        /// increment; a crit lasts 0.4 s against 0.32 s.
        /// </summary>
        public void Strike(Transform target, bool crit) =>
            Act(crit ? "attack_crit" : _strikes++ % 2 == 0 ? "attack_strike" : "attack_strike_2", crit ? 0.4f : 0.32f, target);

        public void Shoot(Transform target) => Act("attack_shoot", 0.3f, target);

        public void Channel(Transform target, float seconds) => Act("cast_channel", seconds, target);

        public void Release(Transform target) => Act("cast_release", 0.4f, target);

        /// <summary>
        /// Pushes the model away from the hit on the ground plane; at power 1 recoil grows by 0.3
        /// and squash drops to at most 0.78. A hit from the unit's own position gives no push,
        /// since the normalized zero vector is zero. The hurt clip plays only when no gesture is
        /// running.
        /// </summary>
        public void Hurt(Vector3 fromWorld, float power)
        {
            var away = transform.position - fromWorld;
            away.y = 0f;
            _recoil += away.normalized * (0.08f + 0.22f * power);
            _squash = Mathf.Min(_squash, 0.96f - 0.18f * power);
            if (_actLeft <= 0f) Act("hurt", 0.22f);
        }

        /// <summary>
        /// Keeps the longest pending freeze rather than adding them; while it lasts, Update returns
        /// before any timer, move or pose.
        /// </summary>
        public void Freeze(float seconds) => _freeze = Mathf.Max(_freeze, seconds);

        public void Dodge() => Act("dodge", 0.3f);

        /// <summary>
        /// Pose drives the fall and sinking from _dieT, and deactivates the model once 1.5 s have
        /// passed.
        /// </summary>
        public void Die()
        {
            _dead = true;
            _dieT = 0f;
            Target = null;
        }

        /// <summary>
        /// Pose swells the model by up to 12%, with the peak at the halfway point of this duration.
        /// </summary>
        public void PowerUp(float seconds) => _power = _powerLen = Mathf.Max(seconds, 0.01f);

        /// <summary>Appui planté : à l'arrêt tous les pieds, en marche un pied sur deux selon la phase du pas.</summary>
        public bool FootLocked(int foot)
        {
            if (_dead || _carry || Leaping) return false;
            // Feet 0 and 1 are half a cycle apart: at phase 0.3, foot 0 gives 0.3 (planted) and
            // foot 1 gives 0.8 (free).
            return _loco == "idle" || Mathf.Repeat(_phase + foot * 0.5f, 1f) < 0.5f;
        }

        void Act(string clip, float seconds)
        {
            _act = clip;
            // The 0.01 floor keeps Pose's 1 − _actLeft/_actLen from dividing by zero; Go floors
            // _moveLen the same way for Move.
            _actLen = _actLeft = Mathf.Max(seconds, 0.01f);
        }

        void Act(string clip, float seconds, Transform target)
        {
            Act(clip, seconds);
            Target = target;
        }

        void Go(Vector3 to, float seconds)
        {
            _from = transform.position;
            _goal = to;
            _moveLen = _moveLeft = Mathf.Max(seconds, 0.01f);
            // Any new move ends carry, leap and drop; Leap and Drop set their own flag after
            // calling this.
            _leap = _drop = _carry = false;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Temps mort d'impact : le geste et le pas restent suspendus.
            if (_freeze > 0f) { _freeze -= dt; return; }

            // The first frame past the delay starts the appear clip, 0.6 s for "awaken" and 0.35 s
            // otherwise, and growth then takes 0.3 s.
            if (_grown < 1f && (_appearIn -= dt) <= 0f)
            {
                if (_grown == 0f) Act(_appearClip, _appearClip == "awaken" ? 0.6f : 0.35f);
                _grown = Mathf.Min(1f, _grown + dt / 0.3f);
            }
            // _cheerIn crosses below zero only once, so victory fires a single time; a unit that
            // is dead by then uses up the delay without cheering.
            if (_cheerIn >= 0f && (_cheerIn -= dt) < 0f && !_dead) Act("victory", 2.4f);
            if (_actLeft > 0f) _actLeft -= dt;
            if (_power > 0f) _power -= dt;
            if (_dead) _dieT += dt;
            if (_size > 0f)
                transform.localScale = Vector3.one * Mathf.MoveTowards(transform.localScale.y, _size, dt * 2.5f);

            // The order matters: Face and Pose read the position and locomotion state that Move
            // has just set.
            Move(dt);
            Face(dt);
            Pose(dt);
        }

        void Move(float dt)
        {
            var pos = transform.position;
            if (_carry)
                pos = Vector3.Lerp(pos, _goal, 1f - Mathf.Exp(-18f * dt));
            else if (_moveLeft > 0f)
            {
                _moveLeft -= dt;
                // k is the elapsed share of the move time; the isolated step uses k(2 − k), so at
                // half time it has covered 75% of the way and it arrives at zero speed.
                float k = 1f - Mathf.Max(_moveLeft, 0f) / _moveLen;
                // Pas enchaîné : allure constante d'une case à l'autre ; pas isolé : il freine à l'arrivée.
                pos = Vector3.Lerp(_from, _goal, _chained || _leap || _drop ? k : k * (2f - k));
                // Adds a parabola that peaks at _arc halfway through the flight.
                if (_leap) pos.y += _arc * 4f * k * (1f - k);
                // A drop keeps the horizontal path but overrides height with k², speeding up like
                // a fall.
                if (_drop) pos.y = Mathf.Lerp(_from.y, _goal.y, k * k);
                // Runs once, on the frame the timer crosses zero: landing squashes to 0.8 and
                // raises dust.
                if (_moveLeft <= 0f && (_leap || _drop))
                {
                    _squash = 0.8f;
                    Fx.Dust(pos, 0.6f);
                }
            }
            transform.position = pos;

            var step = pos - _last;
            step.y = 0f;
            _last = pos;
            // Speed comes from the actual horizontal displacement, so moves, leaps and drops all
            // count; exponential smoothing at rate 12 stops single frames from flipping the clip.
            if (dt > 0f) _speed = Mathf.Lerp(_speed, step.magnitude / dt, 1f - Mathf.Exp(-12f * dt));
            float scale = transform.localScale.y;
            // Thresholds scale with size: with no rig at scale 1, idle holds below 0.35, walking
            // runs up to 1.1, and anything faster is a run; _locoSpeed is 1 at exactly the walk or
            // run speed.
            float walk = (Rig != null ? Rig.WalkSpeed : 0.8f) * scale, run = (Rig != null ? Rig.RunSpeed : 1.4f) * scale;
            // Hystérésis au départ et à l'arrêt, pour ne pas battre entre idle et move.
            if (_carry || _speed < (_loco == "idle" ? 0.35f : 0.2f)) { _loco = "idle"; _locoSpeed = 1f; }
            else if (_speed < (walk + run) * 0.5f) { _loco = "move"; _locoSpeed = _speed / walk; }
            else { _loco = "run"; _locoSpeed = _speed / run; }
            // Un cycle de pas couvre 0,7 m à l'échelle 1.
            if (_loco != "idle") _phase += _speed * dt / (0.7f * scale);
        }

        void Face(float dt)
        {
            // A dead, stunned or carried unit keeps its current heading.
            if (_dead || _stunned || _carry) return;
            var pos = transform.position;
            var look = Vector3.zero;
            // Aiming wins over walking only while a targeted attack, cast or windup gesture is
            // running.
            bool aiming = _actLeft > 0f && Target != null
                && (_act.StartsWith("attack") || _act.StartsWith("cast") || _act == "windup");
            if (aiming) look = Target.position - pos;
            else if (_moveLeft > 0f && !_drop)
            {
                look = _goal - pos;
                look.y = 0f;
                // Within 5 cm of the goal, the unit looks toward the next cell, so its heading
                // does not swing at the cell's centre.
                if (look.sqrMagnitude < 0.0025f && _next.HasValue) look = _next.Value - pos;
            }
            else if (Foe != null) look = Foe.position - pos;
            look.y = 0f;
            // Atan2(x, z) gives the yaw with 0 along +Z; a look vector shorter than 1 cm falls
            // back to the rest yaw.
            float want = look.sqrMagnitude > 1e-4f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg : _restYaw;
            // DeltaAngle takes the short way round, so turning from 350 to 10 degrees covers 20
            // degrees, not 340.
            _yaw += Mathf.Clamp(Mathf.DeltaAngle(_yaw, want), -TurnRate * dt, TurnRate * dt);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        void Pose(float dt)
        {
            // Recoil and squash relax every frame, even in death; squash snaps to exactly 1 once
            // it is within 0.002.
            _recoil *= Mathf.Exp(-10f * dt);
            _squash = Mathf.Abs(1f - _squash) < 0.002f ? 1f : Mathf.Lerp(_squash, 1f, 1f - Mathf.Exp(-12f * dt));

            // p is gesture progress from 0 to 1, and s is a bump that is 0 at both ends and 1 in
            // the middle, so strikes lunge out and come back.
            float p = _actLeft > 0f ? 1f - _actLeft / _actLen : 1f;
            float s = Mathf.Sin(p * Mathf.PI);
            var off = Vector3.zero;
            if (_actLeft > 0f)
            {
                if (_act == "windup") off = new Vector3(0f, 0.04f, -0.12f) * Mathf.Min(1f, p * 3f);
                else if (_act.StartsWith("attack_strike")) off = Vector3.forward * (0.22f * s);
                else if (_act == "attack_crit") off = Vector3.forward * (0.34f * s);
                else if (_act == "attack_shoot") off = Vector3.back * (0.08f * s);
                else if (_act == "cast_channel") off = Vector3.up * (0.12f * Mathf.Min(1f, p * 3f));
                else if (_act == "cast_release") off = new Vector3(0f, 0.12f * (1f - p), 0.14f * s);
                else if (_act == "dodge") off = Vector3.right * (0.4f * s);
                else if (_act.StartsWith("victory")) off = Vector3.up * (0.3f * Mathf.Abs(Mathf.Sin(p * Mathf.PI * 3f)));
            }
            float scale = Mathf.Max(0.01f, transform.localScale.y);
            // Recoil is kept in world space; rotating it by the inverse root rotation and dividing
            // by the root scale turns it into the model's local offset.
            off += Quaternion.Inverse(transform.rotation) * _recoil / scale;
            // A walking bob of 3 cm, twice per step cycle.
            if (_loco != "idle" && !Leaping) off.y += 0.03f * Mathf.Abs(Mathf.Sin(_phase * Mathf.PI * 2f));

            var rot = Quaternion.identity;
            if (_dead)
            {
                // Bascule en arrière, puis s'enfonce dans le sol et disparaît.
                float k = Mathf.Clamp01(_dieT / 0.5f);
                // Tips back by up to 80 degrees over 0.5 s, easing in with k²; from 0.9 s to 1.5 s
                // it sinks 1.2 in local units.
                rot = Quaternion.Euler(-80f * k * k, 0f, 0f);
                off.y -= 1.2f * Mathf.Clamp01((_dieT - 0.9f) / 0.6f);
                if (_dieT > 1.5f && _model.gameObject.activeSelf) _model.gameObject.SetActive(false);
            }
            else if (_stunned) rot = Quaternion.Euler(0f, 8f * Mathf.Sin(Time.time * 18f), 0f);

            // Le jaillissement dépasse un peu sa taille avant de s'y poser.
            float g = _grown >= 1f ? 1f : _grown + 0.3f * Mathf.Sin(_grown * Mathf.PI);
            float pulse = _power > 0f ? 1f + 0.12f * Mathf.Sin((1f - _power / _powerLen) * Mathf.PI) : 1f;
            // Squash widens the sides to keep the volume roughly constant: at squash 0.8 the sides
            // grow to 1.1.
            float side = 1f + (1f - _squash) * 0.5f;
            _model.localPosition = _modelPos + off;
            _model.localRotation = rot * _modelRot;
            _model.localScale = Vector3.Scale(_modelScale, new Vector3(side, _squash, side)) * (g * pulse);
        }
    }
}
