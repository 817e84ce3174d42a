/*
 * Runs one deterministic battle between team 0 and team 1 on a hex grid and returns the winner,
 * per-unit statistics, an optional replay and a hash of everything that happened. The constructor
 * sorts the spawns by unit Id, builds each unit's stats from its definition, patch, items and team
 * bonuses, then counts traits and applies synergies. Execute then loops over ticks: it lands
 * projectiles and steps every unit in Id order. Each step handles timers, targeting, casting,
 * wind-up, attacking and moving, and all damage goes through Deal. Every emitted event and the
 * final state are mixed into an FNV-1a hash, so identical inputs give an identical hash.
 */
using System;
using System.Collections.Generic;

namespace Evolve.Sim
{
    /// <summary>
    /// Simulateur de combat déterministe — §4.2.
    ///
    /// Tout tourne en ticks entiers (1 tick = 0,05 s, 20 ticks/s). Pas de float en simulation :
    /// les mêmes entrées donnent le même hash.
    ///
    /// [Rng], initialisé par la graine, ne sert qu'aux chances de critique et d'esquive : un combat
    /// se rejoue donc à l'identique à partir des mêmes entrées.
    /// </summary>
    public sealed class CombatSim
    {
        /// <summary>
        /// Used as the period for burn damage, regeneration and mana regeneration, and as the base
        /// of AttackInterval: at 100 % attack speed one attack takes 20 ticks.
        /// </summary>
        public const int TicksPerSecond = 20;
        /// <summary>
        /// The tick loop stops here even if both teams still have units, and Outcome is not
        /// consulted on timeout, so the winner stays -1.
        /// </summary>
        public const int MaxTicks = 600;                 // 30 s
        /// <summary>
        /// From this tick on, Deal adds 50 % per elapsed second: at tick 420 damage is ×1.5, at
        /// tick 440 ×2, and at tick 599 the bonus is 50*199/20 = 497 %, so ×5.97.
        /// </summary>
        public const int OvertimeTick = 400;             // overtime : +50 % /s après 20 s
        /// <summary>
        /// After a step MoveCd is set to MoveTicks - 1 and then counts down once per idle tick, so
        /// a unit that keeps walking moves once every 10 ticks.
        /// </summary>
        public const int MoveTicks = 10;                 // un hexagone par 0,5 s
        /// <summary>
        /// Frames are recorded when (_tick + 1) is a multiple of this value, so a replay holds
        /// about one frame per two ticks plus the initial and final frames.
        /// </summary>
        public const int FrameEvery = 2;                 // une image tous les 0,1 s
        public const int BaseCrit = 10;                  // % de chances de base
        public const int CritDamagePct = 150;            // coup critique : 150 %
        /// <summary>
        /// Attack uses this value as a percentage of the hit for the third-shot bonus, and
        /// ChainLightning uses it as a flat base amount; in both cases Deal then applies its
        /// multipliers and resistances.
        /// </summary>
        public const int ChainDamage = 60;               // dégâts de la foudre / des flèches 3/3
        /// <summary>Anticipation : délai entre le début du coup et son départ.</summary>
        public const int WindupTicks = 4;
        /// <summary>Incantation : 0,4 s.</summary>
        public const int CastTicks = 8;
        /// <summary>Temps du trajet d'un projectile à distance, par hexagone parcouru.</summary>
        public const int ProjectileTicksPerCell = 2;

        /// <summary>Équilibrage global des dégâts, en %.</summary>
        public const int GlobalDamagePct = 180;

        /// <param name="season">Patch d'équilibrage et règle de la saison ; la saison de base par défaut.</param>
        public static CombatResult Run(IList<CombatSpawn> spawns, ulong seed, bool record,
            TeamBonus[] bonus = null, SeasonDef season = null)
            => new CombatSim(spawns, seed, record, bonus, season ?? SeasonDef.Base).Execute();

        /// <summary>
        /// Indexed by team (0 or 1); when no bonus array is passed, each team gets a
        /// default-constructed TeamBonus.
        /// </summary>
        private readonly TeamBonus[] _bonus;
        /// <summary>
        /// Random draws happen in a fixed order (dodge, then crit on each attack, then spell crit),
        /// so that order must stay the same for replays and hashes to match.
        /// </summary>
        private readonly Rng _rng;
        /// <summary>
        /// Null when recording is off; every replay write checks for null first.
        /// </summary>
        private readonly Replay _replay;
        /// <summary>
        /// Projectiles in flight, in the order they were fired; LandProjectiles resolves them in
        /// that order.
        /// </summary>
        private readonly List<PendingHit> _projectiles = new List<PendingHit>();
        /// <summary>
        /// The current tick; Deal reads it for overtime and Emit stamps it on every event, so its
        /// value at each call affects both damage and hash.
        /// </summary>
        private int _tick;

        /// <summary>
        /// Sorted by unit Id in the constructor; every loop over it breaks ties in favour of the
        /// lowest Id, which keeps targeting and resolution order deterministic.
        /// </summary>
        private readonly List<CombatUnit> _units = new List<CombatUnit>();
        /// <summary>
        /// Maps each cell to the unit standing on it, or null. MoveTo and Kill keep it in sync with
        /// CombatUnit.Cell; pathing and leaps treat non-null cells as blocked.
        /// </summary>
        private readonly CombatUnit[] _grid = new CombatUnit[Hex.CellCount];
        /// <summary>
        /// Distinct-creature counts per team and per Origin or Role value; the second index is the
        /// enum value cast to int, so it assumes at most seven values.
        /// </summary>
        private readonly int[,] _originCount = new int[2, 7];
        private readonly int[,] _roleCount = new int[2, 7];
        /// <summary>
        /// Scratch buffer for Hex.Neighbors, shared by LeapNear and MoveToward; each fills it
        /// before reading it.
        /// </summary>
        private readonly int[] _nb = new int[6];
        /// <summary>
        /// Breadth-first search scratch for MoveToward: -2 means unvisited, -1 marks the start
        /// cell, and any other value is the cell the search came from.
        /// </summary>
        private readonly int[] _prev = new int[Hex.CellCount];
        private readonly int[] _queue = new int[Hex.CellCount];

        /// <summary>
        /// FNV-1a 64-bit offset basis; Mix folds each value in with the matching FNV prime.
        /// </summary>
        private ulong _hash = 14695981039346656037UL;
        /// <summary>
        /// The tick of the last recorded frame, so Execute does not record a duplicate final frame.
        /// </summary>
        private int _lastFrameTick = -1;
        /// <summary>
        /// Set per team when Ossuaire is at tier 1; Kill consumes it on that team's first death
        /// that has no personal revive.
        /// </summary>
        private readonly bool[] _teamRevive = new bool[2];

        /// <summary>
        /// Order matters here: units must be created and placed before traits are counted, and
        /// traits must be counted before synergies read them through Tier.
        /// </summary>
        private CombatSim(IList<CombatSpawn> spawns, ulong seed, bool record, TeamBonus[] bonus, SeasonDef season)
        {
            _rng = new Rng(seed);
            _bonus = bonus ?? new[] { new TeamBonus(), new TeamBonus() };
            _replay = record ? new Replay() : null;

            // L'ordre d'entrée des unités ne doit pas dépendre de l'ordre des listes — l'ordre de
            // résolution des attaques en dépend, donc l'issue aussi.
            var ordered = new List<CombatSpawn>(spawns);
            // Sorting by Id fixes the order of _units regardless of the caller's list order, and
            // therefore the order of Step calls and target tie-breaks.
            ordered.Sort((a, b) => a.Unit.Id.CompareTo(b.Unit.Id));
            foreach (var s in ordered)
            {
                // Occupancy is checked before the unit is created, so two spawns on one cell throw
                // instead of one silently overwriting the other in _grid.
                if (_grid[s.Cell] != null) throw new ArgumentException("Deux unités sur la même case : " + s.Cell);
                var u = Create(s, season);
                _units.Add(u);
                _grid[u.Cell] = u;
            }
            CountTraits();
            ApplySynergies();
        }

        /// <summary>
        /// Builds one unit's base stats, then applies the season patch, the featured-creature rule
        /// and finally items; team-wide bonuses come later in ApplySynergies.
        /// </summary>
        private static CombatUnit Create(CombatSpawn s, SeasonDef season)
        {
            var unit = s.Unit;
            var def = unit.Def;
            var form = def.Form(unit.Branch);
            int starPct = Unit.StatPct(unit.Stars);
            // Awakening multiplies HP, attack damage and ability power by 125 %.
            int awakenedPct = unit.Awakened ? 125 : 100;

            // Each percentage is applied with integer division in turn, so rounding happens at
            // every step. For example, Hp 500 with form HpPct 100, a star percentage of 180 and
            // awakening gives 500 → 500 → 900 → 1125.
            var u = new CombatUnit
            {
                Id = unit.Id,
                Team = s.Team,
                Unit = unit,
                Def = def,
                Form = form,
                Cell = s.Cell,
                MaxHp = def.Hp * form.HpPct / 100 * starPct / 100 * awakenedPct / 100,
                Ad = def.Ad * form.AdPct / 100 * starPct / 100 * awakenedPct / 100,
                AbilityPct = Unit.AbilityPct(unit.Stars) * awakenedPct / 100,
                AsPct = def.AttackSpeed,
                Range = def.Range,
                Armor = def.Armor,
                Mr = def.MagicResist,
                Mana = def.StartMana,
                MaxMana = def.MaxMana,
                Crit = BaseCrit,
            };

            // Patch d'équilibrage puis règle de la saison — voir [SeasonDef].
            var patch = season.PatchFor(def.Id);
            // A null patch leaves the creature's stats untouched; otherwise HP, attack damage and
            // ability power are scaled by its percentages.
            if (patch != null)
            {
                u.MaxHp = u.MaxHp * patch.HpPct / 100;
                u.Ad = u.Ad * patch.AdPct / 100;
                u.AbilityPct = u.AbilityPct * patch.AbilityPct / 100;
            }
            // Featured creatures get +10 % HP and attack damage on top of any patch, applied after
            // it and truncated again.
            if (season.Rule == SeasonRules.Featured && season.Featured.Contains(def.Id))
            {
                u.MaxHp = u.MaxHp * 110 / 100;
                u.Ad = u.Ad * 110 / 100;
            }

            // Items are applied after patches and featured scaling, so flat item HP and attack
            // damage are not scaled by them.
            foreach (int itemId in unit.Items)
                ApplyItem(u, Items.Get(itemId));
            return u;
        }

        /// <summary>
        /// Flat stats add up across items and attack speed multiplies. Most effects either stack
        /// additively or set a fixed value, so a second copy of a set-value item does nothing more.
        /// </summary>
        private static void ApplyItem(CombatUnit u, ItemDef it)
        {
            u.MaxHp += it.Hp;
            u.Ad += it.Ad;
            // Attack speed bonuses compound: base 100 with two +20 % items gives 100 → 120 → 144.
            u.AsPct = u.AsPct * (100 + it.AsPct) / 100;
            u.AbilityPct += it.Spell;
            u.Armor += it.Armor;
            u.Mr += it.Mr;
            switch (it.Effect)
            {
                // Lifesteal, thorns, regeneration, crit, shield and mana-on-hit add up per copy;
                // the cases that assign a value do not.
                case ItemEffect.Lifesteal: u.LifestealPct += 20; break;
                case ItemEffect.Burn: u.BurnOnHit = true; break;
                // Starting mana is capped at MaxMana, which is already set by the initializer
                // above.
                case ItemEffect.ManaStart: u.Mana = Math.Min(u.MaxMana, u.Mana + 30); break;
                case ItemEffect.Thorns: u.ThornsPct += 20; break;
                case ItemEffect.Regen: u.RegenPct += 3; break;
                case ItemEffect.Crit: u.Crit += 25; break;
                case ItemEffect.Shield: u.Shield += 300; break;
                // Every fifth landed attack stuns; Attack checks this with AttackCount %
                // StunEvery.
                case ItemEffect.StunOnHit: u.StunEvery = 5; break;

                // Rage is a per-stack attack speed percentage; Attack stacks it up to 10 times,
                // for at most +50 %.
                case ItemEffect.Rage: u.RagePct = 5; break;
                // Each revive item adds one extra life; the HP restored is the highest percentage
                // granted, at least 40.
                case ItemEffect.Revive: u.Revives++; u.RevivePct = Math.Max(u.RevivePct, 40); break;
                case ItemEffect.ManaOnHit: u.ManaOnHit += 6; break;
                case ItemEffect.SpellCrit: u.SpellCrit = true; break;
                case ItemEffect.Tenacity: u.Tenacity = true; break;
                case ItemEffect.Splash: u.SplashPct = 40; break;
                case ItemEffect.Execute: u.ExecutePct = 40; break;
                case ItemEffect.Heal: u.HealPulse = 150; break;
                case ItemEffect.Blind: u.BlindFirst = true; break;
                case ItemEffect.Taunt: u.Taunt = true; break;
                case ItemEffect.Range: u.Range += 1; break;
                case ItemEffect.DoubleCast: u.DoubleCast = true; break;
                case ItemEffect.GoldOnKill: u.GoldKills = 3; break;
            }
        }

        /// <summary>Compte chaque créature distincte une seule fois par camp, dans sa famille et son rôle.</summary>
        private void CountTraits()
        {
            // The count is rebuilt separately for each team, with a fresh set of creature Ids per
            // team.
            for (int team = 0; team < 2; team++)
            {
                var seenOrigin = new HashSet<string>();
                foreach (var u in _units)
                {
                    // Monsters never count, and a second copy of the same creature on a team is
                    // skipped, so three copies of one creature count once.
                    if (u.Team != team || u.Def.Monster || !seenOrigin.Add(u.Def.Id)) continue;
                    _originCount[team, (int)u.Def.Origin]++;
                    _roleCount[team, (int)u.Def.Role]++;
                }

                // Bonus de composition du camp, ajouté seulement à une famille ou un rôle déjà
                // présents : il peut les faire passer au palier au-dessus.
                for (int o = 0; o < 7; o++)
                    if (_originCount[team, o] > 0) _originCount[team, o] += _bonus[team].ExtraOrigin[o];
                // Extra counts only raise traits the team already has. For example, one Archer
                // plus ExtraRole 1 reaches 2 and tier 1, but an absent role stays at 0.
                for (int r = 0; r < 7; r++)
                    if (_roleCount[team, r] > 0) _roleCount[team, r] += _bonus[team].ExtraRole[r];
            }
        }

        /// <summary>
        /// Maps a count to a tier: 0–1 gives 0, 2–3 gives 1, and 4 or more gives 2. The Role
        /// overload below uses the same thresholds.
        /// </summary>
        private int Tier(int team, Origin o)
        {
            int n = _originCount[team, (int)o];
            return n >= 4 ? 2 : n >= 2 ? 1 : 0;
        }

        private int Tier(int team, Role r)
        {
            int n = _roleCount[team, (int)r];
            return n >= 4 ? 2 : n >= 2 ? 1 : 0;
        }

        private bool Has(int team, Origin o) => Tier(team, o) > 0;
        private bool Has(int team, Role r) => Tier(team, r) > 0;

        /// <summary>
        /// Synergies de famille et de rôle, maîtrise et bonus du camp tirés de [_bonus].
        /// </summary>
        private void ApplySynergies()
        {
            // Runs once, after items, in _units order; every bonus below reads tiers from the
            // counts already computed.
            foreach (var u in _units)
            {
                int team = u.Team;
                var bonus = _bonus[team];

                // Maîtrise.
                if (bonus.HeroLevel.TryGetValue(u.Def.Id, out int hero))
                {
                    // Mastery scales the current MaxHp and attack damage, items included. For
                    // example, 1125 HP with a 10 % bonus becomes 1237.
                    int pct = Collection.BonusPct(hero);
                    u.MaxHp += u.MaxHp * pct / 100;
                    u.Ad += u.Ad * pct / 100;
                }

                // Bonus du camp.
                u.MaxHp += bonus.Hp;
                // Flat team bonuses are added after mastery, so mastery does not scale them;
                // DamagePct starts at 100 and feeds the first multiplier in Deal.
                u.DamagePct += bonus.DamagePct;
                u.AbilityPct += bonus.Spell;
                u.Armor += bonus.Armor;
                u.Mr += bonus.Mr;
                // The team attack speed bonus multiplies the value that items have already raised.
                u.AsPct = u.AsPct * (100 + bonus.AsPct) / 100;

                // Aubeval couvre.
                if (Tier(team, Origin.Aubeval) > 0) { u.Armor += 15; u.Mr += 15; }

                // Sylvanie : hâte.
                int sylvan = Tier(team, Origin.Sylvanie);
                // Unlike the Aubeval bonus just above, which every unit of the team receives, the
                // Sylvanie haste applies only to Sylvanie units: ×1.15 at tier 1 and ×1.3 at tier
                // 2.
                if (sylvan > 0 && u.Def.Origin == Origin.Sylvanie)
                    u.AsPct = u.AsPct * (sylvan == 2 ? 130 : 115) / 100;
                if (sylvan == 2 && u.Def.Origin == Origin.Sylvanie) u.RegenPct += 2;

                // Fer : la carapace.
                int iron = Tier(team, Origin.Fer);
                // Iron units get +25 armor at tier 1, or +60 armor and +30 magic resist at tier 2.
                if (iron > 0 && u.Def.Origin == Origin.Fer)
                {
                    u.Armor += iron == 2 ? 60 : 25;
                    if (iron == 2) u.Mr += 30;
                }

                // Hordes : la force du nombre.
                int horde = Tier(team, Origin.Horde);
                // LowHpDamagePct takes effect in Deal only while the attacker is below half HP.
                if (horde > 0 && u.Def.Origin == Origin.Horde)
                {
                    u.LowHpDamagePct = horde == 2 ? 40 : 20;
                    if (horde == 2) u.LifestealPct += 15;
                }

                // Ossuaire : le renaissant.
                if (Tier(team, Origin.Ossuaire) == 2 && u.Def.Origin == Origin.Ossuaire)
                {
                    // Tier 2 gives each Ossuaire unit one personal revive at 30 % HP or better;
                    // tier 1 is handled below as a single team-wide revive.
                    u.Revives++;
                    u.RevivePct = Math.Max(u.RevivePct, 30);
                }

                // Cendres : marque les flammes.
                if (Has(team, Origin.Cendres) && u.Def.Origin == Origin.Cendres) u.BurnOnHit = true;

                // Rôles.
                int guard = Tier(team, Role.Guardian);
                // The guardian shield is flat, is added to any item shield, and is absorbed first
                // by Deal.
                if (guard > 0 && u.Def.Role == Role.Guardian) u.Shield += guard == 2 ? 450 : 200;

                int blade = Tier(team, Role.Blade);
                // Blade lifesteal adds to lifesteal from items and Horde, so several sources can
                // combine.
                if (blade > 0 && u.Def.Role == Role.Blade) u.LifestealPct += blade == 2 ? 25 : 12;

                int archer = Tier(team, Role.Archer);
                // Archers get a bonus hit every third attack through DoubleShot, and at tier 2 one
                // more hex of range.
                if (archer > 0 && u.Def.Role == Role.Archer)
                {
                    u.DoubleShot = true;
                    if (archer == 2) u.Range += 1;
                }

                int arcanist = Tier(team, Role.Arcanist);
                if (arcanist > 0 && u.Def.Role == Role.Arcanist)
                    u.AbilityPct += arcanist == 2 ? 45 : 20;

                int shadow = Tier(team, Role.Shadow);
                if (shadow > 0 && u.Def.Role == Role.Shadow)
                    u.Crit += shadow == 2 ? 40 : 20;

                int priest = Tier(team, Role.Priest);
                if (priest > 0 && u.Def.Role == Role.Priest)
                    u.ManaRegen += priest == 2 ? 10 : 5;

                // HP is set last so it starts at the final MaxHp after all scaling.
                u.Hp = u.MaxHp;
                // The first attack is ready after half an interval: 10 ticks at 100 % attack
                // speed.
                u.AttackCd = AttackInterval(u) / 2;
            }

            // Tier 1 only; at tier 2 the per-unit revives above replace the team revive.
            for (int team = 0; team < 2; team++)
                if (Tier(team, Origin.Ossuaire) == 1) _teamRevive[team] = true;
        }

        /// <summary>
        /// Records unit headers and the initial frame, runs pre-fight effects and the tick loop,
        /// then builds the result and folds the final state into the hash.
        /// </summary>
        private CombatResult Execute()
        {
            if (_replay != null)
            {
                foreach (var u in _units)
                    _replay.Units.Add(new ReplayUnit
                    {
                        Id = u.Id, Team = u.Team, CreatureId = u.Def.Id, Stars = u.Unit.Stars,
                        Branch = u.Unit.Branch, Awakened = u.Unit.Awakened,
                        MaxHp = u.MaxHp, MaxMana = u.MaxMana,
                    });
                // The first frame carries tick 0 and the post-synergy state, before any leap or
                // breath.
                RecordFrame();
            }

            int winner = -1;
            // If a team starts empty, no tick runs, and Outcome decides directly.
            bool ongoing = AliveCount(0) > 0 && AliveCount(1) > 0;

            if (ongoing)
            {
                // Ombres : l'assassin commence à côté de l'ennemi le plus éloigné.
                foreach (var u in _units)
                    if (u.Def.Role == Role.Shadow && Has(u.Team, Role.Shadow)) AssassinLeap(u);

                // Dragon de feu : un coup de souffle avant le premier tick sur une bande de trois lignes.
                for (int team = 0; team < 2; team++)
                    if (Tier(team, Origin.Cendres) == 2) Breath(team);

                // When no team is wiped out, the loop ends with _tick equal to MaxTicks and winner
                // still -1.
                for (_tick = 0; _tick < MaxTicks; _tick++)
                {
                    // Projectiles land before any unit acts, so a hit due at this tick is resolved
                    // before the target can act.
                    LandProjectiles();
                    // Units act one after another in Id order, so a lower-Id unit's kill this tick
                    // stops a higher-Id victim from acting.
                    for (int i = 0; i < _units.Count; i++) Step(_units[i]);
                    int a = AliveCount(0), b = AliveCount(1);
                    if (a == 0 || b == 0)
                    {
                        // Outcome can return -1 here if damage such as thorns or reflect killed
                        // the last units of both teams in the same tick.
                        winner = Outcome();
                        // The increment makes Ticks the number of ticks played; the final frame
                        // recorded below carries this value.
                        _tick++; // on enregistre l'image finale
                        break;
                    }
                    // The frame is labelled with the next tick's number, that is the state at the
                    // end of this tick, so _tick is raised and then restored.
                    if (_replay != null && (_tick + 1) % FrameEvery == 0) { _tick++; RecordFrame(); _tick--; }
                }
            }
            else winner = Outcome();

            // Le dernier état, pour que l'affichage n'arrête pas avant l'action.
            if (_replay != null && _lastFrameTick != _tick) RecordFrame();

            // Ticks is the number of ticks played, or MaxTicks on timeout.
            var result = new CombatResult { Winner = winner, Ticks = _tick, Replay = _replay };
            foreach (var u in _units)
            {
                u.Stats.Survived = u.Alive;
                result.Stats[u.Id] = u.Stats;
                if (u.Alive)
                {
                    result.Survivors[u.Team]++;
                    result.SurvivorStars[u.Team] += u.Unit.Stars;
                    result.SurvivorHp[u.Team] += u.Hp;
                }
                // Final state is hashed in Id order, after every event hash, so two runs match
                // only if both the event stream and the end state match.
                Mix(u.Id); Mix(u.Hp); Mix(u.Cell); Mix(u.Mana); Mix(u.Alive ? 1 : 0);
            }
            Mix(winner); Mix(_tick);
            result.Hash = _hash;
            return result;
        }

        /// <summary>Vainqueur : le seul camp qui a encore des unités ; -1 si aucun ou les deux en ont.</summary>
        private int Outcome()
        {
            // -1 covers both a mutual wipe and both teams still standing.
            int a = AliveCount(0), b = AliveCount(1);
            if (a == 0 && b == 0) return -1;
            return a == 0 ? 1 : b == 0 ? 0 : -1;
        }

        private int AliveCount(int team)
        {
            int n = 0;
            foreach (var u in _units) if (u.Alive && u.Team == team) n++;
            return n;
        }

        /// <summary>
        /// One tick for one unit: timers, burn, regeneration and heal pulse first, then stun,
        /// casting and wind-up, and only then choosing between casting, attacking and moving.
        /// </summary>
        private void Step(CombatUnit u)
        {
            if (!u.Alive) return;

            // Régénération et brûlures, une fois par seconde.
            if (u.BurnTicks > 0)
            {
                // BurnTicks starts at 60, and damage falls when the counter is 60, 40 and 20. That
                // gives three hits a second apart, the first on the unit's next step after the
                // burn is applied.
                if (u.BurnTicks % TicksPerSecond == 0)
                    Deal(u.BurnSource, u, u.BurnPerSecond, DamageKind.True);
                u.BurnTicks--;
                // Burn damage can kill, and a revive also keeps the unit alive, so the unit stops
                // here only if it really died.
                if (!u.Alive) return;
            }
            // Regeneration runs on the global tick, so every unit regenerates on the same ticks:
            // 0, 20, 40 and so on.
            if (_tick % TicksPerSecond == 0)
            {
                if (u.RegenPct > 0)
                    u.Hp = Math.Min(u.MaxHp, u.Hp + u.MaxHp * u.RegenPct / 100);
                if (u.ManaRegen > 0) GainMana(u, u.ManaRegen);
            }

            // Soin périodique sur l'allié le plus blessé.
            if (u.HealPulse > 0 && ++u.HealPulseCd >= 80)
            {
                // The pulse fires every 80 steps (4 s). A full-health ally can still be picked, in
                // which case Heal restores nothing.
                u.HealPulseCd = 0;
                var mend = LowestHpAlly(u.Team);
                if (mend != null) Heal(u, mend, u.HealPulse);
            }

            // Aveuglement : il rate quelques coups, puis ça passe.
            if (u.BlindTicks > 0) u.BlindTicks--;

            // Bonus de vitesse et renvoi : ils prennent fin à leur échéance.
            if (u.AsBuffTicks > 0 && --u.AsBuffTicks == 0) u.AsBuffPct = 0;
            // Buffs end when their counter reaches zero; the percentage is cleared on that same
            // step.
            if (u.ReflectTicks > 0 && --u.ReflectTicks == 0) u.ReflectPct = 0;

            // The attack cooldown counts down even while stunned, so a stun does not delay the
            // next ready attack beyond the stun itself.
            if (u.AttackCd > 0) u.AttackCd--;

            // Stun : il tombe, son anticipation est annulée.
            if (u.StunTicks > 0) { u.StunTicks--; u.WindupTicks = 0; u.CastTicks = 0; return; }

            // While casting the unit does nothing else; a stun during the cast clears CastTicks
            // and the spell is lost, though the mana spent is only reset when Cast runs.
            if (u.CastTicks > 0)
            {
                // Le sort se lance sur la cible choisie à la fin de l'incantation, pas au départ.
                if (--u.CastTicks == 0)
                {
                    var t = AcquireTarget(u);
                    if (t != null) Cast(u, t);
                }
                return;
            }

            // A stun clears WindupTicks above, so an interrupted attack is never released.
            if (u.WindupTicks > 0) { if (--u.WindupTicks == 0) ReleaseAttack(u); return; }

            var target = AcquireTarget(u);
            if (target == null) return;

            // A full-mana cast starts without checking range; the actual target is picked by the
            // ability's rule when the cast ends.
            if (u.Mana >= u.MaxMana) { u.CastTicks = CastTicks; Emit(CombatEventType.CastStart, u, target, CastTicks); return; }

            int d = Hex.Distance(u.Cell, target.Cell);
            // In range, the unit stays put and waits for its cooldown; out of range, it walks.
            if (d <= u.Range)
            {
                if (u.AttackCd == 0)
                {
                    int interval = AttackInterval(u);
                    u.AttackCd = interval;
                    u.WindupTarget = target;
                    // The wind-up is at most 4 ticks and always shorter than the interval, so it
                    // finishes before the next attack is due.
                    u.WindupTicks = Math.Min(WindupTicks, interval - 1);
                    if (u.WindupTicks <= 0) { ReleaseAttack(u); return; }
                    Emit(CombatEventType.AttackStart, u, target, u.WindupTicks);
                }
            }
            else if (u.MoveCd == 0)
            {
                MoveToward(u, target);
                // The cooldown is reset only after an actual call to MoveToward, whether or not a
                // step was possible.
                u.MoveCd = MoveTicks - 1;
            }
            else if (u.MoveCd > 0) u.MoveCd--;
        }

        /// <summary>Le coup part : au corps à corps tout de suite, à distance sous forme de projectile.</summary>
        private void ReleaseAttack(CombatUnit u)
        {
            // The target is fixed at wind-up time; if it died meanwhile, the attack is dropped
            // while the cooldown stays spent.
            var target = u.WindupTarget;
            u.WindupTarget = null;
            if (target == null || !target.Alive) return;

            // Range 1 or less hits at once; anything longer fires a projectile that
            // LandProjectiles resolves later.
            if (u.Range <= 1) { Attack(u, target); return; }

            // Deux ticks par hexagone parcouru, deux au minimum.
            int travel = Math.Max(2, Hex.Distance(u.Cell, target.Cell) * ProjectileTicksPerCell);
            // Travel time uses the distance at release: 4 hexes give 8 ticks, 1 hex gives the
            // 2-tick minimum.
            _projectiles.Add(new PendingHit { Tick = _tick + travel, Src = u, Dst = target });
            Emit(CombatEventType.Projectile, u, target, travel);
        }

        /// <summary>
        /// Resolves every projectile whose landing tick has come, in firing order.
        /// </summary>
        private void LandProjectiles()
        {
            for (int i = 0; i < _projectiles.Count; i++)
            {
                var p = _projectiles[i];
                if (p.Tick > _tick) continue;
                // Removing and stepping the index back keeps the loop on the element that shifted
                // into this slot.
                _projectiles.RemoveAt(i--);
                // Only the target's state is checked; Attack runs with the stored source.
                if (p.Dst.Alive) Attack(p.Src, p.Dst);
            }
        }

        /// <summary>Ticks entre deux coups : 1 s à 100 % de vitesse d'attaque, 3 ticks au minimum.</summary>
        private static int AttackInterval(CombatUnit u)
        {
            // Example: AsPct 150 with a 20 % buff gives 180, and 2000 / 180 = 11 ticks. Max(1)
            // prevents a division by zero, and the final Max enforces the 3-tick floor.
            int asPct = Math.Max(1, u.AsPct * (100 + u.AsBuffPct) / 100);
            return Math.Max(3, TicksPerSecond * 100 / asPct);
        }

        /// <summary>
        /// Taunts first, then the current target if it is alive and in range, otherwise the nearest
        /// living enemy. The result is stored in Target so the choice persists while it stays
        /// valid.
        /// </summary>
        private CombatUnit AcquireTarget(CombatUnit u)
        {
            // Provocation : pendant la première seconde, une unité sans cible prend un provocateur à 3 hexagones au plus.
            if (u.Target == null && _tick < TicksPerSecond)
                foreach (var e in _units)
                    if (e.Alive && e.Team != u.Team && e.Taunt && Hex.Distance(u.Cell, e.Cell) <= 3)
                    { u.Target = e; break; }

            // A target that walks out of range is dropped in favour of whoever is nearest now.
            if (u.Target != null && u.Target.Alive && Hex.Distance(u.Cell, u.Target.Cell) <= u.Range)
                return u.Target;

            CombatUnit best = null;
            int bestD = int.MaxValue;
            foreach (var e in _units)
            {
                if (!e.Alive || e.Team == u.Team) continue;
                int d = Hex.Distance(u.Cell, e.Cell);
                // Strict comparison keeps the first enemy found at the best distance, that is the
                // lowest Id.
                if (d < bestD) { bestD = d; best = e; }
            }
            u.Target = best;
            return best;
        }

        /// <summary>
        /// Resolves one landed basic attack: miss and dodge checks, crit and execute, damage, then
        /// lifesteal, mana and on-hit effects.
        /// </summary>
        private void Attack(CombatUnit u, CombatUnit t)
        {
            Emit(CombatEventType.Attack, u, t, 0);
            // Misses and dodges return before AttackCount rises, so they do not advance stun,
            // double-shot or rage counts.
            if (u.BlindTicks > 0) { Emit(CombatEventType.Miss, u, t, 0); return; }
            if (t.Dodge > 0 && _rng.Chance(t.Dodge)) { Emit(CombatEventType.Dodge, u, t, 0); return; }

            int amount = u.Ad;
            // The crit roll happens on every attack that gets this far, even with 0 % crit, so the
            // random sequence does not depend on the crit stat. Note records the event without
            // changing the hash.
            if (_rng.Chance(u.Crit)) { amount = amount * CritDamagePct / 100; Note(CombatEventType.Crit, u, t, amount); }
            // Execute triggers below 30 % of max HP: at 1000 max HP, 299 HP qualifies and 300 does
            // not.
            if (u.ExecutePct > 0 && t.Hp * 100 < t.MaxHp * 30) amount = amount * (100 + u.ExecutePct) / 100;
            // The first landed attack blinds the target for 40 ticks before the damage is dealt.
            if (u.BlindFirst && u.AttackCount == 0) Blind(u, t, 40);

            int before = t.Hp + t.Shield;
            Deal(u, t, amount, DamageKind.Physical);

            // Damage is measured as the drop in HP plus shield, with overkill HP clamped at zero,
            // so lifesteal heals only on damage actually taken.
            int dealt = Math.Max(0, before - Math.Max(0, t.Hp) - t.Shield);
            if (u.LifestealPct > 0 && dealt > 0 && u.Alive) Heal(u, u, dealt * u.LifestealPct / 100);
            // Each landed attack gives the attacker 10 mana plus ManaOnHit, capped at MaxMana.
            GainMana(u, 10 + u.ManaOnHit);

            u.AttackCount++;
            // With RagePct 5, stacks rise by one per hit up to 10, so the buff goes 5 %, 10 % … 50
            // %, and every hit resets its 10-second timer.
            if (u.RagePct > 0)
            {
                if (u.RageStacks < 10) u.RageStacks++;
                u.AsBuffPct = Math.Max(u.AsBuffPct, u.RagePct * u.RageStacks);
                u.AsBuffTicks = 10 * TicksPerSecond; // 10 s réinitialisées à chaque coup
            }
            if (u.BurnOnHit && t.Alive) ApplyBurn(u, t);
            // Example with StunEvery 5: the 5th, 10th, 15th landed attacks stun for 10 ticks,
            // unless the target has tenacity.
            if (u.StunEvery > 0 && u.AttackCount % u.StunEvery == 0 && t.Alive) Stun(u, t, 10);

            // Splash uses the pre-resistance amount after crit and execute, and it hits enemies
            // within one hex of the target, not of the attacker.
            if (u.SplashPct > 0)
            {
                var near = new List<CombatUnit>();
                EnemiesWithin(u.Team, t.Cell, 1, near);
                foreach (var n in near)
                    if (n != t && n.Alive) Deal(u, n, amount * u.SplashPct / 100, DamageKind.Physical);
            }
            // Every third landed attack adds 60 % of the amount as a second physical hit on the
            // same target.
            if (u.DoubleShot && u.AttackCount % 3 == 0 && t.Alive)
                Deal(u, t, amount * ChainDamage / 100, DamageKind.Physical);
        }

        /// <summary>Foudre : la cible, puis les deux ennemis les plus proches à deux hexagones au plus.</summary>
        private void ChainLightning(CombatUnit u, CombatUnit first)
        {
            // Hits the first target if it is alive, then up to two other living enemies within two
            // hexes of it, ordered by distance with ties broken by Id. Each takes flat ChainDamage
            // as magic damage, not scaled by ability power.
            var targets = new List<CombatUnit>();
            if (first.Alive) targets.Add(first);
            var others = new List<CombatUnit>();
            foreach (var e in _units)
                if (e.Alive && e.Team != u.Team && e != first && Hex.Distance(first.Cell, e.Cell) <= 2)
                    others.Add(e);
            others.Sort((a, b) =>
            {
                int d = Hex.Distance(first.Cell, a.Cell).CompareTo(Hex.Distance(first.Cell, b.Cell));
                return d != 0 ? d : a.Id.CompareTo(b.Id);
            });
            for (int i = 0; i < others.Count && i < 2; i++) targets.Add(others[i]);

            foreach (var t in targets) Deal(u, t, ChainDamage, DamageKind.Magic);
        }

        /// <summary>
        /// Spends all mana, picks the real target from the ability's rule, optionally leaps, then
        /// applies damage and control to enemies and beneficial effects to allies or the caster.
        /// </summary>
        private void Cast(CombatUnit u, CombatUnit current)
        {
            var ability = u.Form.Ability;
            // Mana is reset and the cast counted before the target check, so a cast with no valid
            // target is still spent.
            u.Mana = 0;
            u.Stats.Casts++;

            CombatUnit target;
            switch (ability.Target)
            {
                case TargetRule.FarthestEnemy: target = Farthest(u); break;
                case TargetRule.LowestHpEnemy: target = LowestHpEnemy(u); break;
                case TargetRule.Self: target = u; break;
                case TargetRule.LowestHpAlly: target = LowestHpAlly(u.Team); break;
                default: target = current; break;
            }
            // Only the Lowest-HP-enemy, Farthest and Lowest-HP-ally rules can return null, when no
            // such unit is alive.
            if (target == null) return;
            Emit(CombatEventType.Cast, u, target, 0);
            // The leap happens before damage, so the area below is measured from the target's
            // cell, and the caster's cell only matters for ally spells.
            if (ability.Leap) LeapNear(u, target);

            // Ability power is a percentage: AbilityPct 120 turns a 200-damage ability into 240
            // before Deal's multipliers.
            int power = u.AbilityPct;

            // Dégâts — de zone autour de la cible pour les sorts visant une case.
            if (ability.Damage > 0 || ability.StunTicks > 0 || ability.BlindTicks > 0 || ability.Burn || ability.DrainMana)
            {
                var victims = new List<CombatUnit>();
                // Enemy-target spells hit the target alone with radius 0, or every enemy within
                // the radius of the target. Ally-target spells hit enemies only when they have a
                // radius, around the caster.
                if (!ability.TargetsAllies)
                {
                    if (ability.Radius == 0) victims.Add(target);
                    // Zone autour de la cible, pas autour du lanceur.
                    else EnemiesWithin(u.Team, target.Cell, ability.Radius, victims);
                }
                else if (ability.Radius > 0)
                    EnemiesWithin(u.Team, u.Cell, ability.Radius, victims);

                // Victims already dead by the time their turn comes, for example from reflected
                // damage, are skipped.
                foreach (var v in victims)
                {
                    if (!v.Alive) continue;
                    if (ability.Damage > 0)
                    {
                        // A spell crit uses the same crit chance as attacks and 150 % damage, and
                        // it is rolled per victim.
                        int dmg = ability.Damage * power / 100;
                        if (u.SpellCrit && _rng.Chance(u.Crit)) { dmg = dmg * CritDamagePct / 100; Note(CombatEventType.Crit, u, v, dmg); }
                        Deal(u, v, dmg, DamageKind.Magic);
                        // DoubleCast adds a second hit of half the spell's damage, after crit,
                        // when the victim survives the first.
                        if (u.DoubleCast && v.Alive) Deal(u, v, dmg / 2, DamageKind.Magic);
                    }
                    if (v.Alive)
                    {
                        if (ability.StunTicks > 0) Stun(u, v, ability.StunTicks);
                        if (ability.BlindTicks > 0) Blind(u, v, ability.BlindTicks);
                        if (ability.Burn) ApplyBurn(u, v);
                        // Mana drain sets the victim's mana to zero; it does not give mana to the
                        // caster.
                        if (ability.DrainMana) v.Mana = 0;
                    }
                }
            }

            // Effets bénéfiques — sur la cible elle-même, sur un groupe d'alliés les plus blessés,
            // ou touchant chaque allié proche de la cible.
            if (ability.Heal > 0 || ability.Shield > 0 || ability.AttackSpeedPct > 0 || ability.ReflectPct > 0 || ability.Cleanse)
            {
                var friends = new List<CombatUnit>();
                // Enemy-target abilities give their beneficial part to the caster. Multi-ally
                // abilities take the most wounded allies by HP ratio. Otherwise they affect the
                // target plus allies within HealRadius of it.
                if (!ability.TargetsAllies) friends.Add(u);
                else if (ability.AllyCount > 1) LowestHpAllies(u.Team, ability.AllyCount, friends);
                else
                {
                    friends.Add(target);
                    // HealRadius is measured from the target, and the target is already in the
                    // list, so it is not added twice.
                    if (ability.HealRadius > 0)
                        foreach (var o in _units)
                            if (o.Alive && o.Team == u.Team && o != target && Hex.Distance(target.Cell, o.Cell) <= ability.HealRadius)
                                friends.Add(o);
                }

                foreach (var f in friends)
                {
                    if (!f.Alive) continue;
                    if (ability.Heal > 0) Heal(u, f, ability.Heal * power / 100);
                    if (ability.Shield > 0) GiveShield(u, f, ability.Shield * power / 100);
                    if (ability.AttackSpeedPct > 0)
                    {
                        // Buffs keep the stronger percentage and the longer duration rather than
                        // adding, so recasting does not stack.
                        f.AsBuffPct = Math.Max(f.AsBuffPct, ability.AttackSpeedPct);
                        f.AsBuffTicks = Math.Max(f.AsBuffTicks, ability.BuffTicks);
                    }
                    if (ability.ReflectPct > 0)
                    {
                        f.ReflectPct = Math.Max(f.ReflectPct, ability.ReflectPct);
                        f.ReflectTicks = Math.Max(f.ReflectTicks, ability.BuffTicks);
                    }
                    // Cleanse clears stun, blind and burn but not a wind-up or cast already
                    // cancelled by a stun.
                    if (ability.Cleanse) { f.StunTicks = 0; f.BlindTicks = 0; f.BurnTicks = 0; }
                }
            }
        }

        /// <summary>Ennemis à moins de [radius] hexagones d'une case.</summary>
        private void EnemiesWithin(int team, int center, int radius, List<CombatUnit> into)
        {
            // The radius is inclusive: a unit exactly radius hexes away is included. Units are
            // appended in Id order.
            foreach (var v in _units)
                if (v.Alive && v.Team != team && Hex.Distance(center, v.Cell) <= radius) into.Add(v);
        }

        private CombatUnit Farthest(CombatUnit u)
        {
            // Strict comparison keeps the lowest-Id enemy among those equally far.
            CombatUnit best = null; int bestD = -1;
            foreach (var e in _units)
            {
                if (!e.Alive || e.Team == u.Team) continue;
                int d = Hex.Distance(u.Cell, e.Cell);
                if (d > bestD) { bestD = d; best = e; }
            }
            return best;
        }

        private CombatUnit LowestHpEnemy(CombatUnit u)
        {
            // Uses absolute HP rather than a ratio, so a low-max-HP unit tends to be picked; ties
            // keep the lowest Id.
            CombatUnit best = null;
            foreach (var e in _units)
                if (e.Alive && e.Team != u.Team && (best == null || e.Hp < best.Hp)) best = e;
            return best;
        }

        private CombatUnit LowestHpAlly(int team)
        {
            CombatUnit best = null; long bestRatio = long.MaxValue;
            foreach (var e in _units)
            {
                if (!e.Alive || e.Team != team) continue;
                // The ratio is per mille in long to avoid overflow: 250 of 1000 HP gives 250.
                // Units at full HP give 1000 and can still be chosen.
                long ratio = (long)e.Hp * 1000 / e.MaxHp;
                if (ratio < bestRatio) { bestRatio = ratio; best = e; }
            }
            return best;
        }

        private void LowestHpAllies(int team, int count, List<CombatUnit> into)
        {
            var list = new List<CombatUnit>();
            foreach (var e in _units) if (e.Alive && e.Team == team) list.Add(e);
            // Same per-mille ratio as LowestHpAlly, with Id as the tie-break so the order is fully
            // deterministic.
            list.Sort((a, b) =>
            {
                int d = ((long)a.Hp * 1000 / a.MaxHp).CompareTo((long)b.Hp * 1000 / b.MaxHp);
                return d != 0 ? d : a.Id.CompareTo(b.Id);
            });
            for (int i = 0; i < list.Count && i < count; i++) into.Add(list[i]);
        }

        /// <summary>Dégâts nets après réduction des armures et multiplicateurs ; le bouclier absorbe d'abord.</summary>
        private void Deal(CombatUnit src, CombatUnit dst, int amount, DamageKind kind)
        {
            // Every damage source goes through here: multipliers, overtime, resistances, a minimum
            // of 1, shield absorption, mana gain for the victim, death, and then reflect or thorns
            // back to the attacker.
            if (!dst.Alive) return;

            // Multiplicateur de l'unité + équilibrage global, PV bas, puis overtime (+50 %/s après la 20e seconde).
            amount = amount * src.DamagePct / 100 * GlobalDamagePct / 100;
            // Example: 100 base with DamagePct 100 gives 100 × 1.8 = 180; an attacker below half
            // HP with a 20 % bonus raises it to 216.
            if (src.LowHpDamagePct > 0 && src.Hp * 2 < src.MaxHp) amount = amount * (100 + src.LowHpDamagePct) / 100;
            // Continuing the example at tick 440: 50 × 40 / 20 = 100 %, so 216 becomes 432.
            if (_tick >= OvertimeTick)
                amount = amount * (100 + 50 * (_tick - OvertimeTick) / TicksPerSecond) / 100;

            // Armures : 100 d'armure / résistance = 50 % de réduction.
            if (kind == DamageKind.Physical) amount = amount * 100 / (100 + dst.Armor);
            else if (kind == DamageKind.Magic) amount = amount * 100 / (100 + dst.Mr);

            // Continuing the example: physical damage against 50 armor gives 432 × 100 / 150 =
            // 288. True damage skips resistances, and every hit deals at least 1.
            if (amount < 1) amount = 1;

            // The shield soaks first: with a 100 shield, 288 damage takes 100 from the shield and
            // 188 from HP.
            int absorbed = Math.Min(dst.Shield, amount);
            dst.Shield -= absorbed;
            dst.Hp -= amount - absorbed;

            // Statistics count the full amount, shield-absorbed part and overkill included.
            src.Stats.DamageDealt += amount;
            dst.Stats.DamageTaken += amount;
            // The victim gains mana equal to half a percent of its max HP per point of damage,
            // capped at 15: 288 damage on 1000 max HP gives 14.
            GainMana(dst, Math.Min(15, amount * 50 / dst.MaxHp));

            Emit(CombatEventType.Damage, src, dst, amount);
            // A killing blow ends here, so a unit reflects or returns thorns only when it
            // survives.
            if (dst.Hp <= 0) { Kill(dst, src); return; }

            // Miroir : les dégâts non bruts subis sont renvoyés en dégâts bruts ; il prime sur les épines.
            if (kind != DamageKind.True && dst.ReflectTicks > 0 && src.Alive && src.Team != dst.Team)
                Deal(dst, src, amount * dst.ReflectPct / 100, DamageKind.True);
            else if (kind == DamageKind.Physical && dst.ThornsPct > 0 && src.Alive && src.Team != dst.Team)
                Deal(dst, src, amount * dst.ThornsPct / 100, DamageKind.True);
        }

        /// <summary>
        /// Handles gold, then a possible revive, which returns early and keeps the unit alive on
        /// its cell, and otherwise the real death, which frees the cell.
        /// </summary>
        private void Kill(CombatUnit dst, CombatUnit src)
        {
            // Gold is counted only for kills of enemies, and only up to the GoldKills budget.
            if (src.Team != dst.Team && src.GoldKills > 0) { src.GoldKills--; src.Stats.GoldEarned++; }

            // Renaissance — propre à l'unité, ou la première mort du camp avec Ossuaire au premier palier.
            int revivePct = 0;
            // A personal revive is used before the team's Ossuaire revive, so the team revive
            // stays available for a later death.
            if (dst.Revives > 0) { dst.Revives--; revivePct = dst.RevivePct; }
            else if (_teamRevive[dst.Team]) { _teamRevive[dst.Team] = false; revivePct = 30; }
            if (revivePct > 0)
            {
                // Revived HP is a percentage of max HP, at least 1; the shield is wiped, and a
                // 10-tick stun follows.
                dst.Hp = Math.Max(1, dst.MaxHp * revivePct / 100);
                dst.Shield = 0;
                dst.StunTicks = 10; // un instant de souffle
                dst.Revived = true;
                Emit(CombatEventType.Heal, dst, dst, dst.Hp);
                return;
            }

            // Aubeval au second palier : chaque allié encore en vie reçoit un bouclier.
            if (Tier(dst.Team, Origin.Aubeval) == 2)
                foreach (var ally in _units)
                    if (ally.Alive && ally != dst && ally.Team == dst.Team) GiveShield(ally, ally, 150);

            // HP and shield are zeroed so frames and the final hash show a dead unit as empty.
            dst.Alive = false;
            dst.Hp = 0;
            dst.Shield = 0;
            // Freeing the cell lets other units path and leap through it.
            _grid[dst.Cell] = null;
            if (src.Team != dst.Team) src.Stats.Kills++;
            Emit(CombatEventType.Death, src, dst, 0);
        }

        /// <summary>
        /// Dead units gain nothing, and mana never exceeds MaxMana.
        /// </summary>
        private void GainMana(CombatUnit u, int amount)
        {
            if (!u.Alive) return;
            u.Mana = Math.Min(u.MaxMana, u.Mana + amount);
        }

        /// <summary>
        /// Prêtres : leurs soins et boucliers sont majorés selon le palier de prêtres du camp.
        /// </summary>
        private int HealerBonus(CombatUnit src, int amount)
        {
            // Only Priests get the bonus: at tier 1, 200 becomes 250; at tier 2, 300.
            if (src.Def.Role != Role.Priest) return amount;
            int priest = Tier(src.Team, Role.Priest);
            return priest == 2 ? amount * 150 / 100 : priest == 1 ? amount * 125 / 100 : amount;
        }

        /// <summary>Sauvetage : un allié sous 25 % de ses PV est soigné ; compté une fois par allié.</summary>
        private static void CheckSave(CombatUnit src, CombatUnit dst)
        {
            if (dst == src) return;
            // Checked before the heal or shield is applied, and below 25 % max HP. Each source
            // counts a given ally once, and self-heals never count.
            if (dst.Hp * 4 < dst.MaxHp && src.Saved.Add(dst.Id)) src.Stats.Saves++;
        }

        private void Heal(CombatUnit src, CombatUnit dst, int amount)
        {
            // The Priest bonus is applied before the cap, and healing never goes above max HP.
            amount = HealerBonus(src, amount);
            // A full-HP target gets nothing: no save check, no stat and no event.
            int healed = Math.Min(amount, dst.MaxHp - dst.Hp);
            if (healed <= 0) return;
            CheckSave(src, dst);
            dst.Hp += healed;
            src.Stats.HealingDone += healed;
            Emit(CombatEventType.Heal, src, dst, healed);
        }

        private void GiveShield(CombatUnit src, CombatUnit dst, int amount)
        {
            // Shields have no cap, stack on any existing shield and count toward HealingDone in
            // full.
            amount = HealerBonus(src, amount);
            CheckSave(src, dst);
            dst.Shield += amount;
            src.Stats.HealingDone += amount;
            Emit(CombatEventType.Shield, src, dst, amount);
        }

        private void Stun(CombatUnit src, CombatUnit dst, int ticks)
        {
            if (dst.Tenacity) return;                 // ténacité : insensible aux étourdissements
            // A shorter stun never cuts a longer one short, but Controls is credited on every
            // attempt that passes tenacity.
            dst.StunTicks = Math.Max(dst.StunTicks, ticks);
            src.Stats.Controls++;
            Emit(CombatEventType.Stun, src, dst, ticks);
        }

        private void Blind(CombatUnit src, CombatUnit dst, int ticks)
        {
            // Blind has no immunity; it only extends to the longer duration.
            dst.BlindTicks = Math.Max(dst.BlindTicks, ticks);
            src.Stats.Controls++;
            Emit(CombatEventType.Blind, src, dst, ticks);
        }

        /// <summary>Brûlure : 2 % des PV max par seconde pendant 3 s, quel que soit le lanceur.</summary>
        private static void ApplyBurn(CombatUnit src, CombatUnit dst)
        {
            // A new burn replaces the old one: the timer restarts at 3 s and the last source
            // becomes the owner.
            if (!dst.Alive) return;
            dst.BurnTicks = 3 * TicksPerSecond;
            // The damage comes from the target's own max HP, for example 1200 gives 24 per second.
            // It is dealt as true damage through Deal, so the source's DamagePct and the global
            // 180 % still apply: 24 becomes 43.
            dst.BurnPerSecond = Math.Max(1, dst.MaxHp * 2 / 100);
            dst.BurnSource = src;
        }

        private void MoveTo(CombatUnit u, int cell)
        {
            // The only place a living unit changes cell, keeping _grid and Cell consistent; the
            // target cell must be free.
            _grid[u.Cell] = null;
            u.Cell = cell;
            _grid[cell] = u;
        }

        /// <summary>Dragon de feu : frappe et brûle les ennemis sur les trois lignes autour du front du camp.</summary>
        private void Breath(int team)
        {
            // Before tick 0, the lowest-Id living Cendres unit of the team hits every enemy whose
            // row is within one of the front row: rows 2–4 for team 0, rows 3–5 for team 1.
            int front = team == 0 ? 3 : 4;
            CombatUnit source = null;
            foreach (var u in _units)
                if (u.Alive && u.Team == team && u.Def.Origin == Origin.Cendres) { source = u; break; }
            // Without a living Cendres unit there is no breath, even at tier 2.
            if (source == null) return;

            foreach (var e in _units)
            {
                if (!e.Alive || e.Team == team) continue;
                // The row is the cell index divided by the column count, so cells are numbered row
                // by row.
                int line = e.Cell / Hex.Cols;
                if (Math.Abs(line - front) > 1) continue;
                // 160 magic base through Deal: 160 × 1.8 = 288 before the target's magic resist.
                // Survivors also start burning.
                Deal(source, e, 160, DamageKind.Magic);
                if (e.Alive) ApplyBurn(source, e);
            }
        }

        private void AssassinLeap(CombatUnit u)
        {
            // Targets the farthest enemy at setup; if every neighbouring hex of that enemy is
            // taken, the assassin stays put.
            var target = Farthest(u);
            if (target != null) LeapNear(u, target);
        }

        /// <summary>Se pose sur l'hexagone libre voisin de la cible le plus proche du départ ; sans place libre, ne bouge pas.</summary>
        private void LeapNear(CombatUnit u, CombatUnit target)
        {
            // Among free neighbours of the target, the one closest to the unit's current cell
            // wins; ties keep the first in the order Hex.Neighbors returns.
            int count = Hex.Neighbors(target.Cell, _nb);
            int bestCell = -1, bestD = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int c = _nb[i];
                if (_grid[c] != null) continue;
                int d = Hex.Distance(c, u.Cell);
                if (d < bestD) { bestD = d; bestCell = c; }
            }
            if (bestCell < 0) return;
            MoveTo(u, bestCell);
            Emit(CombatEventType.Leap, u, target, bestCell);
        }

        /// <summary>
        /// Un pas vers l'hexagone libre le plus proche, suivant un BFS, d'où la cible est à portée ;
        /// sans chemin, il fait un pas de plus près de la cible.
        /// </summary>
        private void MoveToward(CombatUnit u, CombatUnit target)
        {
            // Breadth-first search over free cells from the unit's cell; the first dequeued cell,
            // other than the start, from which the target is in range is the goal, so the path has
            // the fewest steps.
            for (int i = 0; i < _prev.Length; i++) _prev[i] = -2;
            int head = 0, tail = 0;
            _queue[tail++] = u.Cell;
            // Occupied cells are never queued, so the goal is always free and reachable.
            _prev[u.Cell] = -1;
            int goal = -1;

            while (head < tail)
            {
                int c = _queue[head++];
                // In-range cells are checked when dequeued, so among cells at equal depth the one
                // queued first wins.
                if (c != u.Cell && Hex.Distance(c, target.Cell) <= u.Range) { goal = c; break; }
                int n = Hex.Neighbors(c, _nb);
                for (int i = 0; i < n; i++)
                {
                    int nb = _nb[i];
                    if (_prev[nb] != -2 || _grid[nb] != null) continue;
                    _prev[nb] = c;
                    _queue[tail++] = nb;
                }
            }

            if (goal >= 0)
            {
                // Walks the parent links back to the cell right after the start, and the unit
                // moves just that one step per call.
                int step = goal;
                while (_prev[step] != u.Cell) step = _prev[step];
                MoveTo(u, step);
                return;
            }

            // Sans chemin : un pas vers la cible si une case libre l'en rapproche, jamais de recul.
            int count = Hex.Neighbors(u.Cell, _nb);
            // The fallback step must strictly shorten the distance to the target; if no free
            // neighbour does, the unit stays.
            int bestCell = -1, bestD = Hex.Distance(u.Cell, target.Cell);
            for (int i = 0; i < count; i++)
            {
                int c = _nb[i];
                if (_grid[c] != null) continue;
                int d = Hex.Distance(c, target.Cell);
                if (d < bestD) { bestD = d; bestCell = c; }
            }
            if (bestCell >= 0) MoveTo(u, bestCell);
        }

        // ------------------------------------------------------------------ replay & hash

        private void Emit(CombatEventType type, CombatUnit src, CombatUnit dst, int amount)
        {
            // A null unit is written as Id 0.
            int si = src != null ? src.Id : 0, di = dst != null ? dst.Id : 0;
            // Every emitted event changes the hash, whether or not recording is on, so adding or
            // reordering Emit calls changes every hash.
            Mix(_tick); Mix((int)type); Mix(si); Mix(di); Mix(amount);
            if (_replay != null)
                _replay.Events.Add(new CombatEvent { Tick = _tick, Type = type, Src = si, Dst = di, Amount = amount });
        }

        /// <summary>
        /// Records an event only in the replay, without hashing it; used for crits, whose effect
        /// already shows in the Damage event.
        /// </summary>
        private void Note(CombatEventType type, CombatUnit src, CombatUnit dst, int amount)
        {
            if (_replay == null) return;
            _replay.Events.Add(new CombatEvent { Tick = _tick, Type = type, Src = src != null ? src.Id : 0, Dst = dst != null ? dst.Id : 0, Amount = amount });
        }

        /// <summary>[tick, (cell, hp, mana, shield, flags) pour chaque unité] — ce que l'affichage interpole entre deux images.</summary>
        private void RecordFrame()
        {
            // One tick value, then Replay.Stride slots per unit in _units order, of which the
            // first five are filled.
            var frame = new int[1 + _units.Count * Replay.Stride];
            frame[0] = _tick;
            for (int i = 0; i < _units.Count; i++)
            {
                var u = _units[i];
                int o = 1 + i * Replay.Stride;
                int flags = 0;
                if (u.Alive) flags |= Replay.FlagAlive;
                if (u.StunTicks > 0) flags |= Replay.FlagStunned;
                if (u.BlindTicks > 0) flags |= Replay.FlagBlinded;
                if (u.BurnTicks > 0) flags |= Replay.FlagBurning;
                // Dead units get cell -1 and HP clamped at 0, so the display can hide them.
                frame[o] = u.Alive ? u.Cell : -1;
                frame[o + 1] = Math.Max(0, u.Hp);
                frame[o + 2] = u.Mana;
                frame[o + 3] = u.Shield;
                frame[o + 4] = flags;
            }
            _replay.Frames.Add(frame);
            _lastFrameTick = _tick;
        }

        /// <summary>
        /// Hashes the four bytes of the value, lowest first, one FNV-1a round per byte; negative
        /// values such as a -1 winner are hashed by their two's-complement bytes.
        /// </summary>
        private void Mix(int value)
        {
            for (int i = 0; i < 4; i++)
            {
                _hash ^= (byte)(value >> (8 * i));
                _hash *= 1099511628211UL;
            }
        }

        // ------------------------------------------------------------------ types internes

        /// <summary>État d'une unité pendant le combat.</summary>
        private sealed class CombatUnit
        {
            /// <summary>
            /// Unit Id; after sorting it also sets the unit's place in _units and the tie-break
            /// order.
            /// </summary>
            public int Id;
            public int Team;
            public Unit Unit;
            public CreatureDef Def;
            public FormDef Form;
            public int Cell;
            public int MaxHp;
            public int Hp;
            public int Ad;
            public int AsPct;
            public int Range;
            public int Armor;
            public int Mr;
            public int Mana;
            public int MaxMana;
            public int Shield;
            public int Crit;
            public int Dodge;
            public int AbilityPct;
            public int AttackCd;
            public int MoveCd;
            public int AttackCount;
            public int WindupTicks;
            public int CastTicks;
            /// <summary>
            /// Target frozen at wind-up start and cleared by ReleaseAttack.
            /// </summary>
            public CombatUnit WindupTarget;
            public int StunTicks;
            public int BlindTicks;
            public int BurnTicks;
            public int BurnPerSecond;
            /// <summary>
            /// The unit credited with burn damage; it still gets credit after its own death because
            /// Deal does not check the source.
            /// </summary>
            public CombatUnit BurnSource;
            public int AsBuffPct;
            public int AsBuffTicks;
            public int ReflectPct;
            public int ReflectTicks;
            public int LifestealPct;
            public int ManaRegen;
            public int Revives;
            public int RevivePct;
            public int LowHpDamagePct;
            public int ThornsPct;
            public int RegenPct;
            public int StunEvery;
            public int RagePct;
            public int RageStacks;
            public int SplashPct;
            public int ExecutePct;
            /// <summary>
            /// Counts steps up to 80 for the heal pulse; reset to zero at each pulse.
            /// </summary>
            public int HealPulseCd;
            public int HealPulse;
            public int GoldKills;
            public bool Tenacity;
            public bool BlindFirst;
            public bool DoubleCast;
            public bool SpellCrit;
            public bool BurnOnHit;
            public bool DoubleShot;
            public bool Taunt;
            public bool Revived;
            public int ManaOnHit;
            /// <summary>
            /// Persistent target kept by AcquireTarget while it is alive and in range, replaced by
            /// the nearest enemy otherwise.
            /// </summary>
            public CombatUnit Target;
            public bool Alive = true;
            /// <summary>
            /// Starts at 100 and grows with team DamagePct bonuses; Deal multiplies by it first.
            /// </summary>
            public int DamagePct = 100;
            public readonly UnitCombatStats Stats = new UnitCombatStats();
            /// <summary>
            /// Ids of allies this unit has already saved, so CheckSave counts each ally once.
            /// </summary>
            public readonly HashSet<int> Saved = new HashSet<int>();
        }

        /// <summary>
        /// Physical damage is reduced by armor and magic damage by magic resist; true damage
        /// ignores both and never triggers reflect or thorns.
        /// </summary>
        private enum DamageKind
        {
            Physical = 0,
            Magic = 1,
            True = 2,
        }

        /// <summary>Projectile en vol : touche [Dst] au tick [Tick].</summary>
        private struct PendingHit
        {
            /// <summary>
            /// The tick on which LandProjectiles resolves the hit.
            /// </summary>
            public int Tick;
            public CombatUnit Src;
            public CombatUnit Dst;
        }
    }
}
