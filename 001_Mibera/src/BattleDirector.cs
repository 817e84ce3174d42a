using System;
using System.Collections.Generic;
using Evolve.Sim;
using UnityEngine;

namespace Mibera
{
    /// <summary>Joue un Replay simulé : pose les unités, anime leurs déplacements
    /// et rejoue les événements du combat.</summary>
    public sealed class BattleDirector : MonoBehaviour
    {
        const float IntroSeconds = 1.6f;
        // Le solveur raisonne en 20 Hz.
        const float Tick = 0.05f;

        public CameraRig Rig;
        public Hud Hud;
        public ulong Seed = 20261017;
        public Action<string> OnEnd;
        private float _finishAt = -1f;
        /// <summary>Tenue après les résultats, avant de passer la main.</summary>
        public float EndHold = 2.2f;
        public Action OnFinished;

        readonly Dictionary<int, UnitView> _units = new Dictionary<int, UnitView>();
        readonly Dictionary<int, int> _slot = new Dictionary<int, int>();
        /// <summary>Dernier tick d'émission d'un sort, par source : sert à décider si
        /// l'Impact qui lui correspond part avec la charge du caster ou à froid.</summary>
        readonly Dictionary<int, int> _castTick = new Dictionary<int, int>();
        /// <summary>Tick du dernier saut, par source : un même bond produit deux images
        /// de position (départ puis arrivée), toutes deux en avance sur l'anim.</summary>
        readonly Dictionary<int, int> _leapTick = new Dictionary<int, int>();
        Replay _replay;
        int _winner, _myTeam;
        float _clock;
        int _nextEvent, _nextFrame;
        bool _ended;
        // Real time at which the running slow-motion ends.
        float _slowMoUntil;

        public IEnumerable<UnitView> Units => _units.Values;

        /// <summary>Reporte le départ du combat : les unités sont posées, tournées
        /// face à leur cible, mais restent immobiles le temps qu'un changement de cadre soit joué.</summary>
        public void HoldStart(float seconds) => _clock = -seconds;

        /// <summary>Un replay est chargé, pour chaîner les tours depuis l'extérieur.</summary>
        public bool Playing => _replay != null;

        public UnitView Hero(string id)
        {
            foreach (var b in _units.Values) if (b.HeroId == id) return b;
            return null;
        }

        /// <summary>Combat de démonstration : deux équipes fixes simulées depuis Seed.</summary>
        public void Begin()
        {
            var spawns = new List<CombatSpawn>();
            int id = 1;
            for (int i = 0; i < TeamA.Length; i++)
                spawns.Add(new CombatSpawn
                {
                    Team = 0, Cell = CellsA[i],
                    Unit = new Unit { Id = id++, CreatureId = TeamA[i], Stars = i == 0 ? 2 : 1 },
                });
            for (int i = 0; i < TeamB.Length; i++)
                spawns.Add(new CombatSpawn
                {
                    Team = 1, Cell = CellsB[i],
                    Unit = new Unit { Id = id++, CreatureId = TeamB[i], Stars = 1 },
                });
            var result = CombatSim.Run(spawns, Seed, true, null, null);
            Load(result.Replay, result.Winner, 0, true);
            if (Rig != null) Rig.Follow = Hero("brokk")?.transform;
        }

        /// <summary>Combat tiré au sort : <paramref name="size"/> créatures par équipe,
        /// chacune sur une case libre de sa moitié du plateau.</summary>
        public void BeginRandom(int seed, int size)
        {
            var rng = new System.Random(seed);
            var spawns = new List<CombatSpawn>();
            int id = 1;
            for (int team = 0; team < 2; team++)
            {
                var free = new List<int>();
                // Team 0 takes rows 4 to 7 and team 1 rows 0 to 3, each 7 columns: 28 free cells,
                // so size must stay at 28 or below.
                for (int row = team == 0 ? Hex.RowsPerSide : 0; row < (team == 0 ? Hex.Rows : Hex.RowsPerSide); row++)
                    for (int col = 0; col < Hex.Cols; col++)
                        free.Add(Hex.Index(col, row));
                for (int i = 0; i < size; i++)
                {
                    var def = Catalog.All[rng.Next(Catalog.All.Count)];
                    int cell = free[rng.Next(free.Count)];
                    // Removing the picked cell keeps two units off the same case.
                    free.Remove(cell);
                    var unit = new Unit
                    {
                        Id = id++, CreatureId = def.Id, Stars = 1 + rng.Next(3),
                        Branch = (Branch)rng.Next(3), Awakened = rng.Next(5) == 0,
                    };
                    spawns.Add(new CombatSpawn { Team = team, Cell = cell, Unit = unit });
                }
            }
            // The same int seed feeds both team drawing and the simulation, so one seed replays
            // the whole fight.
            var result = CombatSim.Run(spawns, (ulong)seed, true, null, null);
            Load(result.Replay, result.Winner, 0, false);
        }

        /// <summary>Charge un replay : pose chaque unité sur sa case de départ puis prépare la lecture.</summary>
        public void Load(Replay replay, int winner, int myTeam, bool appear)
        {
            Clear();
            _replay = replay;
            _winner = winner;
            _myTeam = myTeam;
            var first = _replay.Frames[0];
            for (int s = 0; s < _replay.Units.Count; s++)
            {
                var u = _replay.Units[s];
                var prefab = Models.Prefab(u.CreatureId, u.Branch.ToString(), u.Awakened);
                // A creature without a model gets no view and no slot; later frames skip it.
                if (prefab == null) continue;
                var def = Catalog.Get(u.CreatureId);
                bool mine = u.Team == myTeam;
                var view = UnitView.Spawn(prefab, transform, u.Team,
                    mine ? new Color(0.62f, 0.85f, 1f) : new Color(1f, 0.6f, 0.5f));
                view.Id = u.Id;
                view.HeroId = u.CreatureId;
                view.Mine = mine;
                view.Stars = u.Stars;
                view.MaxHp = u.MaxHp;
                view.MaxMana = u.MaxMana;
                view.Element = OriginColor(def.Origin);
                view.Ranged = def.Range > 1;
                // Each frame packs the tick at index 0, then five ints per unit slot in replay
                // order: cell, HP, mana, shield, status bits. Slot 2 starts at 1 + 2 * 5 = 11.
                int i = 1 + s * Replay.Stride;
                view.Hp = first[i + 1];
                view.Mana = first[i + 2];
                view.Shield = first[i + 3];
                view.Place(Pos(first[i]), mine ? 0f : 180f);
                if (appear) view.Appear(0.15f + s * 0.09f);
                view.transform.localScale = Vector3.one * Models.Scale(u.Stars, u.Awakened);
                _units[u.Id] = view;
                _slot[u.Id] = s;
                Hud.Track(view);
            }
            // A negative clock holds playback: the intro waits 1.6 s when units appear, otherwise
            // a short 0.35 s pause before the first tick.
            _clock = appear ? -IntroSeconds : -0.35f;
            _nextEvent = 0;
            // Frame 0 was already applied while placing units, so playback starts from frame 1.
            _nextFrame = 1;
            _ended = false;
            _finishAt = -1f;
        }

        void Update()
        {
            if (_replay == null) return;
            _clock += Time.deltaTime;
            // Résultats affichés : on laisse passer la fin du tour ; le listener prend la suite.
            if (_finishAt >= 0f && Time.time >= _finishAt) { _finishAt = -1f; OnFinished?.Invoke(); return; }
            if (_clock < 0f) return;

            // At 20 Hz a clock of 0.73 s gives tick 14; every event and frame up to that tick is
            // played in this update.
            var tick = Mathf.FloorToInt(_clock / Tick);

            // Chaque unité cible l'ennemi vivant le plus proche, recalculé à chaque image.
            AssignFoes();

            // Un retour donne la position voulue pour chaque unité, captée entre deux tours
            // de direction : on l'anime sur toutes les images du solveur jusqu'au suivant.
            while (_nextEvent < _replay.Events.Count && _replay.Events[_nextEvent].Tick <= tick)
                Play(_replay.Events[_nextEvent++]);

            while (_nextFrame < _replay.Frames.Count && _replay.Frames[_nextFrame][0] <= tick)
                Apply(_replay.Frames[_nextFrame++], _nextFrame - 1);

            // The end fires once, only after both the event list and the frame list are exhausted.
            if (!_ended && _nextFrame >= _replay.Frames.Count && _nextEvent >= _replay.Events.Count)
            {
                _ended = true;
                foreach (var b in _units.Values)
                    if (b.Alive && b.Team == _winner) b.Celebrate(0.35f + UnityEngine.Random.value * 0.25f);
                // A negative winner means a draw; otherwise the outcome is read from the local
                // team's side.
                var outcome = _winner < 0 ? "draw" : _winner == _myTeam ? "victory" : "defeat";
                OnEnd?.Invoke(outcome);
                // Uses unscaled-by-clock Time.time, so the hold after results runs even though
                // playback has stopped.
                _finishAt = Time.time + EndHold;
            }
        }

        /// <summary>Cible vivante la plus proche pour chaque unité, recalculée à chaque image : la grille
        /// change entre deux tours (taunts, morts), il ne faut pas s'accrocher à une case périmée.</summary>
        void AssignFoes()
        {
            foreach (var a in _units.Values)
            {
                if (!a.Alive) { a.Foe = null; continue; }
                Transform best = null;
                var bestD = float.MaxValue;
                foreach (var b in _units.Values)
                {
                    if (b.Team == a.Team || !b.Alive) continue;
                    var d = (b.transform.position - a.transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = b.transform; }
                }
                a.Foe = best;
            }
        }

        /// <summary>Applique une photo du solveur à nos unités : position logique, PV/mana
        /// et état. Le visuel — déplacement lissé, animations — se base sur ces valeurs.</summary>
        void Apply(int[] f, int index)
        {
            int tick = f[0];
            foreach (var kv in _slot)
            {
                var unit = _units[kv.Key];
                int i = 1 + kv.Value * Replay.Stride;
                unit.Hp = f[i + 1];
                unit.Mana = f[i + 2];
                unit.Shield = f[i + 3];
                int statuses = f[i + 4];
                // Bit 2 of the status word drives the stun pose; the other bits are not read here.
                unit.SetStunned((statuses & Replay.FlagStunned) != 0);

                int cell = f[i];
                // A negative cell means the unit is off the board, and dead units keep their last
                // pose.
                if (cell < 0 || !unit.Alive) continue;
                // Pendant un saut, l'animation du bond garde la main.
                if (_leapTick.TryGetValue(unit.Id, out int t) && tick - t < 10) continue;

                // Durée du déplacement en ticks, un peu plus longue quand un autre pas suit.
                const float stepTicks = 9;
                var target = Pos(cell);
                bool chained = false;
                int dest = -1;
                // Looks up to 12 ticks ahead for this unit's next different cell; a valid one
                // marks the move as chained toward that cell, a negative one ends the search
                // without chaining.
                for (int j = index + 1; j < _replay.Frames.Count && _replay.Frames[j][0] - tick <= 12; j++)
                {
                    var next = _replay.Frames[j][i];
                    if (next == cell) continue;
                    chained = next >= 0;
                    dest = next;
                    break;
                }
                // A plain step lasts 9 ticks (0.45 s), a chained one 10 ticks (0.5 s).
                unit.MoveTo(target, (chained ? 10 : stepTicks) * Tick, chained, chained ? Pos(dest) : (Vector3?)null);
            }
        }

        void Play(CombatEvent e)
        {
            UnitView src = _units.TryGetValue(e.Src, out var a) ? a : null;
            UnitView dst = _units.TryGetValue(e.Dst, out var b) ? b : null;
            switch (e.Type)
            {
                // Chant sans projectile : imposé dans l'émission, de part et d'autre.
                case CombatEventType.AttackStart:
                    // The event amount is a duration in ticks, converted to seconds here.
                    if (src != null) src.Windup(dst != null ? dst.transform : null, e.Amount * Tick);
                    break;
                case CombatEventType.Attack:
                    // Ranged attackers get their visual from Projectile, so the plain attack
                    // event is skipped for them.
                    if (src == null || src.Ranged) break;
                    // Un trait long dans le sprite reste projeté derrière le geste réellement perceptible.
                    src.Strike(dst != null ? dst.transform : null, IsCrit(e));
                    break;
                case CombatEventType.Projectile:
                    if (src == null || dst == null) break;
                    src.Shoot(dst.transform);
                    bool arcanist = Catalog.Get(src.HeroId).Role == Role.Arcanist;
                    Fx.Shoot(src.WeaponTip, dst.transform, e.Amount * Tick,
                        Color.Lerp(src.Element, Color.white, 0.35f),
                        arcanist ? 0.9f : 0.15f, // Gada : trajectoire convexe lue de loin
                        arcanist ? 0.24f : 0.34f); // Tordin : couvert, plate et rapide
                    break;
                case CombatEventType.CastStart:
                    if (src != null) src.Channel(dst != null ? dst.transform : null, e.Amount * Tick);
                    break;
                case CombatEventType.Damage:
                    if (dst == null) break;
                    // A hit counts as a cast only when it lands on the exact tick of the source's
                    // last Cast.
                    bool cast = src != null && _castTick.TryGetValue(src.Id, out int ct) && ct == e.Tick;
                    bool crit = !cast && IsCrit(e);
                    float power = cast ? 1f : crit ? 0.8f :
                        Mathf.Clamp01(e.Amount / 120f) * 0.5f;
                    // Without a source the hit is shown as coming from just behind the target.
                    var from = src != null ? src.transform.position : dst.transform.position - dst.transform.forward;
                    dst.Hurt(from, power);
                    Sfx.Play(cast ? Snd.HitHeavy : Snd.Hit, cast ? 0.8f : 0.45f, 0.9f + UnityEngine.Random.value * 0.2f);
                    if (src != null && !src.Ranged && !cast)
                    {
                        // Temps mort pour les coups au corps à corps.
                        src.Freeze(0.045f + power * 0.03f);
                    }
                    Fx.Impact(dst.Chest, dst.transform.position - from, cast ? src.Element : new Color(1f, 0.85f, 0.55f), power);
                    if (cast) { Rig?.Shake(0.32f); Rig?.Punch(0.25f); }
                    // Alerte : rouge. Crit : orange franc, sans glisser au rouge des PV faibles.
                    var col = dst.Mine ? new Color(1f, 0.42f, 0.42f)
                        : crit ? new Color(1f, 0.48f, 0.1f)
                        : e.Amount >= 150 | cast ? new Color(1f, 0.65f, 0.17f)
                        : new Color(1f, 0.88f, 0.4f);
                    Hud.Pop(dst.Chest + Vector3.up * 0.4f, e.Amount + (crit ? "!" : ""), col,
                        cast || crit || e.Amount >= 150 ? 1.3f : 1f);
                    if (crit) Rig?.Shake(0.14f);
                    break;
                case CombatEventType.Heal:
                    if (dst == null || e.Amount <= 0) break;
                    Fx.Heal(dst.transform.position, new Color(0.45f, 1f, 0.5f));
                    Hud.Pop(dst.Chest + Vector3.up * 0.4f, "+" + e.Amount, new Color(0.45f, 1f, 0.45f), 0.9f);
                    break;
                case CombatEventType.Shield:
                    if (dst == null) break;
                    Fx.Ring(new Vector3(dst.transform.position.x, 0.04f, dst.transform.position.z), 1.3f,
                        new Color(1f, 0.9f, 0.55f), 0.5f);
                    Fx.Impact(dst.Chest, Vector3.up, new Color(1f, 0.92f, 0.6f), 0.2f);
                    break;
                case CombatEventType.Miss when dst != null:
                    Hud.Pop(dst.Chest + Vector3.up * 0.4f, Loc.T("miss"), new Color(0.85f, 0.85f, 0.9f), 0.8f);
                    break;
                case CombatEventType.Dodge when dst != null:
                    dst.Dodge();
                    Hud.Pop(dst.Chest + Vector3.up * 0.4f, Loc.T("dodge"), new Color(0.85f, 0.95f, 1f), 0.8f);
                    break;
                case CombatEventType.Stun when dst != null:
                    dst.SetStunned(true);
                    break;
                case CombatEventType.Leap when src != null:
                    _leapTick[src.Id] = e.Tick;
                    // For a leap, the event amount carries the landing cell.
                    src.Leap(Pos(e.Amount), 0.36f);
                    break;
                case CombatEventType.Cast when src != null:
                    _castTick[src.Id] = e.Tick;
                    src.Release(dst != null ? dst.transform : null);
                    Sfx.Play(Snd.Cast, 0.6f, 1f);
                    CastFx(src, dst);
                    break;
                case CombatEventType.Death when dst != null:
                    dst.Die();
                    Sfx.Play(Snd.Death, 0.7f, 1f);
                    Rig?.Shake(0.22f);
                    // Slow motion only when the killed unit was the last one alive on its side.
                    if (LastOfTeam(dst)) StartCoroutine(SlowMo());
                    break;
            }
        }

        /// <summary>Seul CRIT du même tick – sinon esquive/interruption confondent les popups CRIT/Miss.</summary>
        bool IsCrit(CombatEvent e)
        {
            var events = _replay.Events;
            // The current event is at _nextEvent - 1 during Play; the scan spreads both ways over
            // events sharing its tick.
            int i = Mathf.Clamp(_nextEvent - 1, 0, events.Count - 1);
            for (int j = i; j >= 0 && events[j].Tick == e.Tick; j--)
                if (events[j].Type == CombatEventType.Crit && events[j].Src == e.Src && events[j].Dst == e.Dst) return true;
            for (int j = i + 1; j < events.Count && events[j].Tick == e.Tick; j++)
                if (events[j].Type == CombatEventType.Crit && events[j].Src == e.Src && events[j].Dst == e.Dst) return true;
            return false;
        }

        /// <summary>FX du lancer, dispatch par héros – un méga-switch dans l'orchestrateur grossissait à
        /// chaque câblage ; chaque héros présente maintenant son propre lancer.</summary>
        void CastFx(UnitView src, UnitView dst) => Fx.Skill(src.HeroId, src, dst, Rig);

        bool LastOfTeam(UnitView dead)
        {
            foreach (var b in _units.Values)
                if (!ReferenceEquals(b, dead) && b.Team == dead.Team && b.Alive) return false;
            return true;
        }

        System.Collections.IEnumerator SlowMo()
        {
            // The last units of both sides can die on the same tick: a second slow-motion would
            // take the slowed scale for the one to restore, so only the first runs.
            if (Time.unscaledTime < _slowMoUntil) yield break;
            _slowMoUntil = Time.unscaledTime + 0.45f;
            float before = Time.timeScale;
            Time.timeScale = before * 0.35f;
            // Real-time wait, otherwise the slowed timescale would stretch the pause itself.
            yield return new WaitForSecondsRealtime(0.45f);
            Time.timeScale = before;
        }

        /// <summary>Case du solveur en position monde, plateau retourné pour l'équipe 1.</summary>
        Vector3 Pos(int cell) => Board.CellToWorld(_myTeam == 1 ? 55 - cell : cell);

        public void Clear()
        {
            foreach (var b in _units.Values)
                if (b != null) Destroy(b.gameObject);
            _units.Clear();
            _slot.Clear();
            _castTick.Clear();
            _leapTick.Clear();
            Hud.Clear();
            // Dropping the replay stops Update until the next Load.
            _replay = null;
        }

        // L'ordre de portée fait la donne : les gardiens tiennent le bas du cadre, la ligne de
        // front se règle devant eux, Sihll et Tordin couvrent les flancs, Gada reste loin derrière.
        public static readonly string[] TeamA = { "brokk", "tordin", "gunda", "runar" };
        public static readonly string[] TeamB = { "grik", "krug", "zula", "gorbash" };
        static readonly int[] CellsA =
        {
            Hex.Index(3, 4), Hex.Index(2, 4), Hex.Index(2, 6), Hex.Index(4, 6),
        };
        // Miroir : les gros se tiennent bas, le papier à couvert côté haut.
        static readonly int[] CellsB =
        {
            Hex.Index(1, 2), Hex.Index(3, 3), Hex.Index(2, 1), Hex.Index(4, 3),
        };

        /// <summary>Couleur d'une Origine : teinte de l'élément portée par l'unité et ses effets.</summary>
        public static Color OriginColor(Origin o)
        {
            switch (o)
            {
                case Origin.Cendres: return new Color(1f, 0.6f, 0.25f);
                case Origin.Sylvanie: return new Color(0.55f, 0.95f, 0.3f);
                case Origin.Aubeval: return new Color(1f, 0.88f, 0.45f);
                case Origin.Ossuaire: return new Color(0.4f, 0.95f, 0.65f);
                case Origin.Fer: return new Color(0.55f, 0.85f, 1f);
                case Origin.Horde: return new Color(1f, 0.38f, 0.2f);
                default: return Color.white;
            }
        }
    }
}
