/*
 * Measures how units in a running battle actually move and animate, and records the audio being
 * played. AnimQa is added to a BattleDirector and samples every live unit once per frame. For each
 * unit it keeps a Track of last-frame values and running totals: facing versus travel direction,
 * quick reversals, fast turns, foot slip, overlaps and overshoot of the goal. Save sums these into
 * hand-built JSON text and also writes a per-frame CSV. AudioRecorder sits on the AudioListener,
 * copies mixed samples from the audio thread under a lock, and writes a 16-bit PCM WAV once the
 * sample limit is reached or when the application quits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Mibera
{
    /// <summary>
    /// Dossier G1 – Animation (ANI01–ANI19). Instrumente les vrais combats de la
    /// vue Unity et détecte les défauts par mesures, pas par l'œil : reculons,
    /// oscillations, appuis glissés, changements de clip brusques, demi-tours
    /// instables, interpénétrations.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class AnimQa : MonoBehaviour
    {
        /// <summary>
        /// Per-unit state: the previous frame's position, yaw, velocity and clip, plus totals that
        /// LateUpdate adds to and Save reads. Time totals are in seconds.
        /// </summary>
        private sealed class Track
        {
            public string Hero;
            public int Team;
            public Vector3 LastPos;
            public float LastYaw;
            public bool Has;
            public Vector3 LastVel;
            public Vector3 LastVelAll;
            /// <summary>
            /// -1 means the unit has had no moving frame yet, so the first move can't count as a
            /// reversal.
            /// </summary>
            public float LastMoveT = -1f;
            public string LastClip = "";
            public FootContact[] Contact;
            public Vector3[] FootPos;
            public bool[] FootDown;
            public float ClipT;
            // accumulateurs (secondes en mouvement)
            public float Moving;
            public float FacingOk;
            public float Backward;
            public float Approach, ApproachOk;
            public float AttackFacing, AttackOk;
            public int Reversals, ClipChanges, Flips;
            /// <summary>
            /// FlipT is the start of the current 0.15 s turn window and FlipYaw the yaw at that
            /// start. -1 means no window is open.
            /// </summary>
            public float FlipYaw, FlipT = -1f;
            public double SlipSum;
            public int SlipN;
            public float SlipMax;
            public float Overlap;
            public float Overshoot;
            public string OvershootAt = "";
        }

        /// <summary>
        /// Keyed by UnitView. A unit's Track stays here after it dies or leaves the alive list, so
        /// its totals still reach Save.
        /// </summary>
        private readonly Dictionary<UnitView, Track> _tracks = new Dictionary<UnitView, Track>();
        /// <summary>
        /// The header's 14 columns match, in order, the format string used in LateUpdate.
        /// </summary>
        private readonly StringBuilder _csv = new StringBuilder("t,hero,team,x,z,speed,yaw,velYaw,foeYaw,clip,clipSpeed,goalX,goalZ,stun\n");
        /// <summary>
        /// For each key, x holds the sum of slip speeds and y the sample count. Save divides them
        /// to get a mean.
        /// </summary>
        private readonly Dictionary<string, Vector2> _slipByClip = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _slipByCond = new Dictionary<string, Vector2>();

        public BattleDirector Director;
        public string Folder;
        private float _t;
        private int _battles;

        /// <summary>
        /// Creates the output folder at once, so Save can later write into it without checking.
        /// </summary>
        public static AnimQa Attach(BattleDirector director, string folder)
        {
            AnimQa qa = director.gameObject.AddComponent<AnimQa>();
            qa.Director = director;
            qa.Folder = folder;
            Directory.CreateDirectory(folder);
            return qa;
        }

        /// <summary>
        /// Only raises the battle count reported as "combats". Tracks and totals are not reset
        /// between battles.
        /// </summary>
        public void NextBattle()
        {
            _battles++;
        }

        /// <summary>
        /// The attribute orders this LateUpdate after scripts with a lower execution order, so it
        /// reads transforms after they have been moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta time, such as while paused, is skipped because velocity below divides
            // by dt.
            if (Director == null || dt <= 0f)
            {
                return;
            }
            _t += dt;
            // A snapshot of this frame's live units. It serves both the nearest-enemy search and
            // the overlap test.
            List<UnitView> alive = Director.Units.Where(u => u != null && u.isActiveAndEnabled && u.Alive).ToList();
            foreach (UnitView u in alive)
            {
                if (!_tracks.TryGetValue(u, out Track tr))
                {
                    _tracks[u] = tr = new Track { Hero = u.HeroId, Team = u.Team };
                }
                Vector3 pos = u.transform.position;
                float yaw = u.transform.eulerAngles.y;
                // A unit's first sampled frame only stores position and yaw, because a velocity
                // needs two frames.
                if (!tr.Has)
                {
                    tr.Has = true;
                    tr.LastPos = pos;
                    tr.LastYaw = yaw;
                    continue;
                }
                // Horizontal velocity from displacement. For example, 0.05 m moved in 0.02 s gives
                // 2.5 m/s.
                Vector3 v = (pos - tr.LastPos) / dt;
                v.y = 0f;
                float speed = v.magnitude;
                Vector3 forward = u.transform.forward;
                forward.y = 0f;
                // ennemi le plus proche (référence d'orientation de combat)
                UnitView target = null;
                // Nearest enemy by squared distance. With no enemy alive, target stays null and
                // toFoe becomes zero.
                float best = float.MaxValue;
                foreach (UnitView o in alive)
                {
                    if (o.Team == u.Team)
                    {
                        continue;
                    }
                    float d = (o.transform.position - pos).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        target = o;
                    }
                }
                Vector3 toFoe = target != null ? target.transform.position - pos : Vector3.zero;
                toFoe.y = 0f;
                // A unit counts as moving above 0.4 m/s, unless it is leaping or stunned.
                bool moving = speed > 0.4f && !u.Leaping && !u.Stunned;
                if (moving)
                {
                    tr.Moving += dt;
                    // Under 30° between facing and travel counts as facing the way it goes. Over
                    // 90° counts as walking backwards. Angles in between count as neither.
                    float angV = Vector3.Angle(forward, v);
                    if (angV < 30f) tr.FacingOk += dt;
                    if (angV > 90f) tr.Backward += dt;
                    // A moving frame counts as an approach when travel points within 60° of the
                    // nearest enemy.
                    if (target != null && Vector3.Angle(v, toFoe) < 60f)
                    {
                        tr.Approach += dt;
                        // The subtraction means facing passes within 70° of the enemy. At 65° the
                        // value is 25 and passes; at 75° it is 35 and fails.
                        if (Mathf.Max(0f, Vector3.Angle(forward, toFoe) - 40f) < 30f) tr.ApproachOk += dt;
                    }
                    // ANI03 : inversions (cap qui se retourne vite en mouvement)
                    if (tr.LastMoveT >= 0f && _t - tr.LastMoveT < 0.2f
                        && tr.LastVel.sqrMagnitude > 0.16f && Vector3.Angle(tr.LastVel, v) > 120f)
                    {
                        // A reversal needs a moving frame within the last 0.2 s at a speed over
                        // 0.4 m/s (0.16 is 0.4 squared), followed by a turn of the travel
                        // direction of more than 120°.
                        tr.Reversals++;
                    }
                    // LastVel and LastMoveT are updated only on moving frames, unlike LastVelAll,
                    // which is set on every frame.
                    tr.LastVel = v;
                    tr.LastMoveT = _t;
                }
                // ANI02 attaque : orientation face à la cible pendant l'attaque
                if (u.Clip != null && (u.Clip.StartsWith("attack_strike") || u.Clip == "attack_crit"
                    || u.Clip.StartsWith("attack_shoot") || u.Clip == "cast_release"))
                {
                    // Attack time counts only when the unit has a target. A target closer than 0.1
                    // m horizontally (0.01 squared) counts as faced.
                    if (u.Target != null)
                    {
                        Vector3 toT = u.Target.position - pos;
                        toT.y = 0f;
                        tr.AttackFacing += dt;
                        if (toT.sqrMagnitude < 0.01f || Vector3.Angle(forward, toT) < 20f)
                        {
                            tr.AttackOk += dt;
                        }
                    }
                }
                // ANI06 : rotation brutale (≥90° en ≤0,15 s)
                if (tr.FlipT < 0f || _t - tr.FlipT > 0.15f)
                {
                    // A new window opens with this frame's yaw. Inside the window, a yaw more than
                    // 90° from the start counts one flip and closes the window. DeltaAngle handles
                    // the wrap, so 350° to 10° is 20°.
                    tr.FlipT = _t;
                    tr.FlipYaw = yaw;
                }
                else if (Mathf.Abs(Mathf.DeltaAngle(tr.FlipYaw, yaw)) > 90f)
                {
                    tr.Flips++;
                    tr.FlipT = -1f;
                }
                // Counts only switches among run, move and idle. The empty initial LastClip keeps
                // the first clip seen from counting.
                if ((u.Clip == "run" || u.Clip == "move" || u.Clip == "idle") && u.Clip != tr.LastClip && tr.LastClip != "")
                {
                    if (tr.LastClip == "run" || tr.LastClip == "move" || tr.LastClip == "idle")
                    {
                        tr.ClipChanges++;
                    }
                }
                tr.LastClip = u.Clip;
                // ANI04 – glissement des appuis
                Transform[] feet = u.Rig != null ? u.Rig.Feet : null;
                if (feet != null && feet.Length > 0)
                {
                    // The foot arrays are sized once, from the first frame on which the rig has
                    // feet.
                    if (tr.FootPos == null)
                    {
                        tr.FootPos = new Vector3[feet.Length];
                        tr.FootDown = new bool[feet.Length];
                        tr.Contact = new FootContact[feet.Length];
                        for (int f = 0; f < feet.Length; f++)
                        {
                            tr.FootPos[f] = feet[f].position;
                            tr.Contact[f] = new FootContact();
                        }
                    }
                    for (int f = 0; f < feet.Length; f++)
                    {
                        Vector3 p = feet[f].position;
                        float height = p.y - pos.y;
                        // FootContact decides contact from the foot's height above the unit's
                        // root, with time, dt, vertical scale and a 0.015 threshold.
                        bool contact = tr.Contact[f].Update(_t, height, dt, u.transform.localScale.y, 0.015f);
                        // Slip is sampled only while a foot stays down across two frames and the
                        // body moves faster than 0.4 m/s.
                        if (contact && tr.FootDown[f] && speed > 0.4f)
                        {
                            Vector3 slipV = (p - tr.FootPos[f]) / dt;
                            slipV.y = 0f;
                            float slip = slipV.magnitude;
                            tr.SlipSum += slip;
                            tr.SlipN++;
                            tr.SlipMax = Mathf.Max(tr.SlipMax, slip);
                            // TrimEnd strips trailing '_', '2' and '3' characters, so
                            // "attack_strike_2" becomes "attack_strike" and variants share one
                            // bucket.
                            string clipKey = (u.Clip ?? "?").TrimEnd('_', '2', '3');
                            _slipByClip.TryGetValue(clipKey, out Vector2 sum);
                            _slipByClip[clipKey] = new Vector2(sum.x + slip, sum.y + 1f);
                            // The local function captures this sample's slip. One sample feeds
                            // several condition buckets, so condition counts overlap.
                            void Cond(string c)
                            {
                                _slipByCond.TryGetValue(c, out Vector2 v2);
                                _slipByCond[c] = new Vector2(v2.x + slip, v2.y + 1f);
                            }
                            // Acceleration is the change in horizontal velocity since the previous
                            // sampled frame, divided by dt.
                            float acc = (v - tr.LastVelAll).magnitude / dt;
                            Cond(u.FootLocked(f) ? "pied_verrouille" : "pied_libre");
                            if (u.RecoilAmount > 0.02f) Cond("recul");
                            if (Mathf.Abs(u.SquashAmount - 1f) > 0.03f) Cond("ecrasement");
                            // Each sample goes into exactly one of the two buckets, split at 4
                            // m/s².
                            if (acc > 4f) Cond("acceleration_forte"); else Cond("allure_stable");
                            if (speed > 2.8f) Cond("rattrapage_ou_charge");
                        }
                        tr.FootDown[f] = contact;
                        tr.FootPos[f] = p;
                    }
                }
                // ANI16 – interpénétrations (<0,4 m entre unités vivantes)
                foreach (UnitView o in alive)
                {
                    if (o == u)
                    {
                        continue;
                    }
                    // 0.16 is 0.4 m squared. The break adds dt at most once per frame, however
                    // many units overlap.
                    if ((o.transform.position - pos).sqrMagnitude < 0.16f)
                    {
                        tr.Overlap += dt;
                        break;
                    }
                }
                // ANI03 : dépassement – distance à l'objectif une fois arrêté
                if (!moving && speed < 0.05f && !u.Leaping && Mathf.Abs(Mathf.DeltaAngle(tr.LastYaw, yaw)) < 0.5f)
                {
                    // Checked only while stopped and with yaw steady within 0.5° since last frame.
                    // Keeps the largest horizontal distance to Goal and a text saying when it
                    // occurred.
                    float d = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(u.Goal.x, 0f, u.Goal.z));
                    if (d > tr.Overshoot)
                    {
                        tr.Overshoot = d;
                        tr.OvershootAt = $"{u.HeroId} t={_t.ToString("0.00", CultureInfo.InvariantCulture)} clip={u.Clip} leap={u.Leaping}";
                    }
                }
                // CSV d'échantillonnage
                if (_csv.Length < 8_000_000)
                {
                    // Rows stop being added once the buffer holds 8,000,000 characters. velYaw and
                    // foeYaw are NaN when too slow or no enemy exists, and print as "NaN".
                    float velYaw = speed > 0.05f ? Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg : float.NaN;
                    float foeYaw = target != null ? Mathf.Atan2(toFoe.x, toFoe.z) * Mathf.Rad2Deg : float.NaN;
                    _csv.Append(string.Format(CultureInfo.InvariantCulture,
                        "{0:0.000},{1},{2},{3:0.000},{4:0.000},{5:0.00},{6:0.0},{7:0.0},{8:0.0},{9},{10:0.00},{11:0.000},{12:0.000},{13}\n",
                        _t, u.HeroId + "#" + u.Id, u.Team, pos.x, pos.z, speed, yaw, velYaw, foeYaw,
                        u.Clip, u.ClipSpeed, u.Goal.x, u.Goal.z, u.Stunned ? 1 : 0));
                }
                // Stored last so that next frame's velocity, turn and acceleration compare against
                // this frame.
                tr.LastPos = pos;
                tr.LastYaw = yaw;
                tr.LastVelAll = v;
            }
        }

        /// <summary>
        /// Adds up every Track, writes animqa.json and animqa.csv into Folder, and returns the JSON
        /// text.
        /// </summary>
        public string Save()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<Track> all = _tracks.Values.ToList();
            float tMoving = all.Sum(t => t.Moving);
            // Max(1, …) keeps a zero sample count from dividing by zero. With no samples the mean
            // is 0.
            double slipAll = all.Sum(t => t.SlipSum) / Mathf.Max(1, all.Sum(t => t.SlipN));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"combats\": {_battles}, \"heros_suivis\": {all.Count}, \"secondes_en_mouvement\": {tMoving.ToString("0.0", inv)},");
            sb.AppendLine($"  \"ANI01_regarde_ou_il_va_pct\": {Percent(all.Sum(t => t.FacingOk), tMoving).ToString("0.0", inv)},");
            sb.AppendLine($"  \"ANI01_a_reculons_pct\": {Percent(all.Sum(t => t.Backward), tMoving).ToString("0.00", inv)},");
            sb.AppendLine($"  \"ANI02_face_a_l_ennemi_en_approche_pct\": {Percent(all.Sum(t => t.ApproachOk), all.Sum(t => t.Approach)).ToString("0.0", inv)},");
            sb.AppendLine($"  \"ANI02_face_a_la_cible_a_l_attaque_pct\": {Percent(all.Sum(t => t.AttackOk), all.Sum(t => t.AttackFacing)).ToString("0.0", inv)},");
            // DefaultIfEmpty keeps Max from throwing when no unit was tracked. The worst text
            // comes from the track with the largest overshoot.
            sb.AppendLine($"  \"ANI03_inversions\": {all.Sum(t => t.Reversals)}, \"ANI03_depassement_max_m\": {all.Select(t => t.Overshoot).DefaultIfEmpty(0f).Max().ToString("0.000", inv)}, \"ANI03_pire\": \"{all.OrderByDescending(t => t.Overshoot).Select(t => t.OvershootAt).FirstOrDefault()}\",");
            sb.AppendLine($"  \"ANI04_glissement_moyen_ms\": {slipAll.ToString("0.000", inv)}, \"ANI04_glissement_max_ms\": {all.Select(t => t.SlipMax).DefaultIfEmpty(0f).Max().ToString("0.00", inv)},");
            // Clip switches are divided by total moving seconds. With no moving time the rate is
            // 0.
            sb.AppendLine($"  \"ANI06_changements_de_clip_par_s\": {(tMoving > 0 ? all.Sum(t => t.ClipChanges) / tMoving : 0f).ToString("0.00", inv)}, \"ANI06_demi_tours_brusques\": {all.Sum(t => t.Flips)},");
            sb.AppendLine($"  \"ANI16_interpenetration_s\": {all.Sum(t => t.Overlap).ToString("0.0", inv)},");
            // Each entry is [mean slip, sample count], sorted by count with the largest first. A
            // sum of 3.0 over 4 samples gives [0.75, 4].
            string perClip(Dictionary<string, Vector2> dict) =>
                string.Join(", ", dict.OrderByDescending(p => p.Value.y)
                    .Select(p => $"\"{p.Key}\": [{(p.Value.x / Mathf.Max(1f, p.Value.y)).ToString("0.00", inv)}, {p.Value.y:0}]"));
            sb.AppendLine($"  \"ANI04_glissement_par_clip\": {{ {perClip(_slipByClip)} }},");
            sb.AppendLine($"  \"ANI04_glissement_par_condition\": {{ {perClip(_slipByCond)} }},");
            sb.AppendLine("  \"par_heros\": [");
            // Grouping is by hero id, so tracks that share an id, even across battles, merge into
            // one row.
            var byHero = all.GroupBy(t => t.Hero);
            var rows = byHero.Select(g =>
            {
                float moving = g.Sum(t => t.Moving);
                double sl = g.Sum(t => t.SlipSum) / Mathf.Max(1, g.Sum(t => t.SlipN));
                return $"    {{ \"heros\": \"{g.Key}\", \"mouvement_s\": {moving.ToString("0.0", inv)}, \"regarde_ou_il_va_pct\": {Percent(g.Sum(t => t.FacingOk), moving).ToString("0.0", inv)}, \"a_reculons_pct\": {Percent(g.Sum(t => t.Backward), moving).ToString("0.0", inv)}, \"face_ennemi_pct\": {Percent(g.Sum(t => t.ApproachOk), g.Sum(t => t.Approach)).ToString("0.0", inv)}, \"inversions\": {g.Sum(t => t.Reversals)}, \"glissement_ms\": {sl.ToString("0.00", inv)}, \"demi_tours\": {g.Sum(t => t.Flips)} }}";
            });
            sb.AppendLine(string.Join(",\n", rows));
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            File.WriteAllText(Path.Combine(Folder, "animqa.json"), sb.ToString());
            File.WriteAllText(Path.Combine(Folder, "animqa.csv"), _csv.ToString());
            Debug.Log("[Mibera] Recette animation : " + Path.Combine(Folder, "animqa.json"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns 100 when the denominator is zero, so a measure with no samples reads as full
        /// marks. For example, 3 of 4 gives 75.
        /// </summary>
        internal static float Percent(float a, float b) => b > 0f ? 100f * a / b : 100f;
    }

    /// <summary>Enregistre l'audio joué (OnAudioFilterRead) pour l'AUD36 réel, sans passer par l'enceinte.</summary>
    public sealed class AudioRecorder : MonoBehaviour
    {
        /// <summary>
        /// Interleaved samples. The audio thread appends to this list while the main thread reads
        /// it, hence the lock.
        /// </summary>
        private readonly List<float> _data = new List<float>();
        private readonly object _lock = new object();
        /// <summary>
        /// Stays 2 until the first audio callback reports the real channel count.
        /// </summary>
        private int _channels = 2;
        private string _path;
        private int _max;
        private bool _done;

        /// <summary>
        /// Uses the first AudioListener found. If there is none, it logs a warning and records
        /// nothing.
        /// </summary>
        public static void Attach(string path, float seconds)
        {
            AudioListener l = FindAnyObjectByType<AudioListener>();
            if (l == null)
            {
                Debug.LogWarning("[Mibera] Enregistrement audio : pas d'AudioListener");
                return;
            }
            AudioRecorder r = l.gameObject.AddComponent<AudioRecorder>();
            r._path = path;
            // The limit counts interleaved float values with a fixed factor of 2. For 10 s at
            // 48000 Hz it is 960000.
            r._max = Mathf.RoundToInt(seconds * AudioSettings.outputSampleRate) * 2;
        }

        /// <summary>
        /// Only copies the buffer and leaves it unchanged, so what is heard is not affected.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_done)
            {
                return;
            }
            lock (_lock)
            {
                _channels = channels;
                _data.AddRange(data);
            }
        }

        /// <summary>
        /// Polls the collected count on the main thread and writes the file once the limit is
        /// reached.
        /// </summary>
        private void Update()
        {
            if (_done)
            {
                return;
            }
            int n;
            lock (_lock)
            {
                n = _data.Count;
            }
            if (n >= _max)
            {
                Save();
            }
        }

        /// <summary>
        /// Quitting early writes whatever has been collected. The _done flag makes sure only the
        /// first call writes.
        /// </summary>
        private void OnApplicationQuit() => Save();

        private void Save()
        {
            if (_done)
            {
                return;
            }
            // Set before copying, so callbacks stop appending and later Update or quit calls
            // return early.
            _done = true;
            float[] all;
            lock (_lock)
            {
                all = _data.ToArray();
            }
            int rate = AudioSettings.outputSampleRate;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using (BinaryWriter b = new BinaryWriter(File.Create(_path)))
            {
                // Standard 44-byte RIFF/WAVE header. Sizes are in bytes, at 2 bytes per sample,
                // and the RIFF size is 36 plus the data size.
                b.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                b.Write(36 + all.Length * 2);
                b.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                b.Write(16);
                b.Write((short)1);
                b.Write((short)_channels);
                b.Write(rate);
                // Byte rate is rate × channels × 2, and block align is channels × 2, for 16-bit
                // samples.
                b.Write(rate * _channels * 2);
                b.Write((short)(_channels * 2));
                b.Write((short)16);
                b.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                b.Write(all.Length * 2);
                foreach (float s in all)
                {
                    // Clamped to [-1, 1] and then scaled, so 1.0 becomes 32767 and -1.0 becomes
                    // -32767.
                    b.Write((short)(Mathf.Clamp(s, -1f, 1f) * 32767f));
                }
            }
            // Duration is frames (values divided by channels) divided by the sample rate.
            Debug.Log($"[Mibera] Audio enregistré : {_path} ({(float)(all.Length / _channels) / rate:0.0} s)");
        }
    }
}
