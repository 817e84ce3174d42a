using System;
using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>
/// Picks everything the planning phase offers for one player, drawing every random choice from its
/// own seeded stream so a given seed and match state replay the same decisions.
/// </summary>
public sealed class SimpleBot {
    readonly Rng _rng;
    public readonly BotProfile Profile;

    public SimpleBot(ulong seed) : this(seed, BotProfile.ForLeague(League.Gold)) { }
    public SimpleBot(ulong seed, BotProfile profile) {
        _rng = new Rng(seed);
        Profile = profile;
    }

    /// <summary>Plays the whole planning phase for one player.</summary>
    public void Plan(Match match, int playerIndex) {
        var player = match.Players[playerIndex];
        var opp = match.Players[playerIndex].Opponent;
        Player? opponent = opp >= 0 && !match.Players[playerIndex].OpponentIsGhost ? match.Players[opp] : null;
        var scouted = match.OpponentBoard(playerIndex);

        PickRoundChoices(match, playerIndex);
        var rerolls = 0;
        // A struggling bot overrides its economy greed: it rolls down from
        // round one and ignores interest rather than dying clinging to gold.
        var panic = Profile.PanicHp > 0 && player.Hp <= Profile.PanicHp;
        var maxRerolls = panic ? Profile.MaxRerolls * 3 : Profile.MaxRerolls;
        var targetLevel = Profile.LevelPlan == null ? 0 : Profile.LevelPlan[Math.Min(match.Round, Profile.LevelPlan.Length - 1)];
        // Each pass does at most one action and restarts; the guard of 60 caps a phase in which
        // every action keeps succeeding.
        for (var guard = 0; guard < 60; guard++) {
            ChooseBranches(match, playerIndex);
            // Gold is floored to a multiple of ten, so with 37 gold and a reserve of 50 the bot
            // keeps 30 back; before round 3 or in panic nothing is kept.
            var reserve = panic || match.Round < 3 ? 0 : Math.Min(Profile.InterestReserve, player.Gold / 10 * 10);
            var fielded = player.BoardCount + player.BenchCount;
            // While the board and bench hold fewer units than the level, reserve and the score
            // threshold are skipped so empty slots get filled.
            var filling = fielded < player.Level;
            // A leveling bot climbs while there is gold to spend, and levels
            // before it rolls: its board surface is what it is fighting for.
            if (Profile.LevelFirst && player.Level < Math.Min(targetLevel, Profile.LevelCap) && player.Gold >= Match.XpCost && match.BuyXp(playerIndex) == ActionError.None) continue;

            // The cheapest fielded unit measured in copies consumed, e.g. a star-two 2-cost counts
            // as 6; zero while filling, so every buy clears the discipline check.
            var weakest = filling ? 0 : WeakestFieldedCost(player);
            var wanted = new List<int>();
            var bestSlot = -1;
            var bestScore = int.MinValue;
            // The current formation's fight, so lineup gains are measured
            // against what the bot has rather than against nothing.
            var simulate = Profile.SimulatesBuys && scouted.Count > 0;
            // One seed shared by the baseline and every candidate, so score differences come from
            // the lineup and not from combat luck.
            var simSeeds = simulate ? _rng.NextULong() : 0UL;
            var baseline = simulate ? EvaluateUnits(match, playerIndex, Strongest(player), simSeeds) : 0;
            for (var slot = 0; slot < Match.ShopSize; slot++) {
                var id = player.Shop[slot];
                if (id == null) continue;
                var def = Catalog.Get(id);
                if (player.Gold < def.Cost) continue;
                if (!filling && player.Gold - def.Cost < reserve) continue;
                // With a full bench a buy is only considered when it completes a pair into a
                // fusion and so takes no bench slot.
                if (player.FreeBenchSlot() < 0 && player.CountCopies(id, 1) < 2) continue;

                var copies = player.CountCopies(id, 1) + player.CountCopies(id, 2);
                // Cost plus fusion progress, a trait bonus and a 0 to 2 random tiebreak, e.g. a
                // 3-cost with one copy, fusion weight 4, a shared trait and no fill scores 10 to
                // 12.
                var score = def.Cost + (Profile.SeeksFusions ? copies * Profile.FusionWeight : 0) + (SharesTrait(player, def) ? 3 : 0) + (filling ? 5 : 0) + _rng.Next(3);
                // Buying keeps a rival holding a pair off its third copy.
                if (Profile.DeniesOpponent && opponent != null && opponent.CountCopies(id, 1) >= 2) score += 5;
                // Cohesion is weighed for a creature the bot does not own yet.
                if (Profile.SynergyWeight > 0 && copies == 0) {
                    // What this creature would add to the traits of the
                    // strongest lineup.
                    var lineup = Strongest(player);
                    var before = ActiveSynergies(lineup);
                    lineup.Add(new Unit { Id = -1, CreatureId = id });
                    // Each newly activated trait is worth 4; the placeholder Id of -1 is never
                    // looked up, only its creature is read.
                    score += 4 * (ActiveSynergies(lineup) - before);
                }
                // Measure the buy: simulate the strongest lineup with and
                // without this copy.
                if (simulate) {
                    var withCopy = EvaluateUnits(match, playerIndex, LineupWith(player, id, slot), simSeeds) - baseline;
                    // The simulated gain is scaled down and clamped to plus or minus BuyGainCap so
                    // one lucky fight cannot dominate the score.
                    score += Math.Max(-Profile.BuyGainCap, Math.Min(Profile.BuyGainCap, withCopy / Profile.BuyGainScale));
                }
                if (!filling && score < 7) continue;
                if (Profile.DisciplinedBuys && !filling) {
                    // Late fusion is worth the gold; speculative singles are not.
                    if (copies < 2 && !(copies == 1 && match.Round >= 4) && def.Cost <= weakest) continue;
                }
                wanted.Add(slot);
                if (score > bestScore) { bestScore = score; bestSlot = slot; }
            }

            if (bestSlot >= 0) {
                // A mistake is a random pick among the buys the bot wanted.
                if (_rng.Chance(Profile.MistakePct)) bestSlot = wanted[_rng.Next(wanted.Count)];
                if (match.Buy(playerIndex, bestSlot) == ActionError.None) continue;
            }

            // Level toward the target by buying XP with the leftover gold.
            if (player.Level < Profile.LevelCap
                && fielded >= player.Level
                && player.Gold - Match.XpCost >= reserve
                && match.BuyXp(playerIndex) == ActionError.None) continue;

            // Climb toward the level plan before rolling.
            if (player.Level < Math.Min(targetLevel, Profile.LevelCap) && player.Gold - Match.XpCost >= Math.Min(reserve, 10) && match.BuyXp(playerIndex) == ActionError.None) continue;

            if (match.Round >= 3 && rerolls < maxRerolls) {
                // Rolling stops once gold would dip below the reserve plus four, leaving one XP
                // purchase, except in panic, which spends to zero.
                if (player.Gold - Match.RerollCost < (panic ? 0 : reserve + Match.XpCost)) break;
                if (match.Reroll(playerIndex) != ActionError.None) break;
                rerolls++;
                continue;
            }
            // Reached when no buy, level or reroll applies, or rerolls are spent, ending the loop
            // before the guard.
            break;
        }

        // Fusions made during buying can leave new branch choices pending, so they are resolved
        // again before selling and arranging.
        ChooseBranches(match, playerIndex);
        SellExtras(match, playerIndex, Profile.KeepsPairs);
        Arrange(match, playerIndex);
    }

    /// <summary>
    /// The per-round offers: the best carousel creature and an augment, then
    /// the items waiting on the bench.
    /// </summary>
    void PickRoundChoices(Match match, int playerIndex) {
        var player = match.Players[playerIndex];
        if (match.Carousel.Count > 0 && player.CarouselPick < 0) {
            var pick = 0;
            for (var i = 0; i < match.Carousel.Count; i++) {
                // Cost dominates at 10 per point with 8 per owned single; only the candidate gets
                // the 0 to 4 noise, so ties lean toward later offers.
                var score = Catalog.Get(match.Carousel[i].CreatureId).Cost * 10 + player.CountCopies(match.Carousel[i].CreatureId, 1) * 8 + _rng.Next(5);
                var bestScore = Catalog.Get(match.Carousel[pick].CreatureId).Cost * 10 + player.CountCopies(match.Carousel[pick].CreatureId, 1) * 8;
                if (score > bestScore) pick = i;
            }
            match.PickCarousel(playerIndex, pick);
        }
        if (player.AugmentOffer != null) {
            var pick = 0;
            for (var i = 0; i < player.AugmentOffer.Length; i++) {
                var augment = Augments.Get(player.AugmentOffer[i]);
                if (augment == null) continue;
                // A crest is taken if any unit matches its origin or role; Wild and Beast act as
                // no-match values. Later matches override earlier ones, so the last fitting offer
                // wins.
                if (augment.Kind == AugmentKind.Crest) {
                    foreach (var unit in player.Units())
                        if ((augment.CrestOf != Origin.Wild && unit.Def.Origin == augment.CrestOf) || (augment.CrestRole != Role.Beast && unit.Def.Role == augment.CrestRole)) { pick = i; break; }
                }
                else if (augment.Kind == AugmentKind.Combat && match.Round > 10) pick = i;
            }
            match.ChooseAugment(playerIndex, pick);
        }

        EquipItems(match, playerIndex);
    }

    /// <summary>
    /// Puts the bench items on the most valuable unit on the board that can
    /// still take one: a unit with a free slot, or one holding a component.
    /// </summary>
    static void EquipItems(Match match, int playerIndex) {
        var player = match.Players[playerIndex];
        for (var guard = 0; guard < 20 && player.ItemBench.Count > 0; guard++) {
            Unit? best = null;
            foreach (var u in player.Board) {
                if (u == null) continue;
                // A full unit is still a target when it holds a component, which a new item can
                // combine with.
                if (u.Items.Count >= Items.MaxPerUnit && !u.Items.Exists(i => Items.Get(i).IsComponent)) continue;
                if (best == null || u.Power > best.Power) best = u;
            }
            if (best == null) break;
            // Always equips bench item 0; a refused equip stops the loop, since retrying the same
            // item would fail again.
            if (match.EquipItem(playerIndex, 0, best.Id) != ActionError.None) break;
        }
    }

    void ChooseBranches(Match match, int playerIndex) {
        var player = match.Players[playerIndex];
        foreach (var unit in player.Units()) {
            if (!unit.PendingBranch) continue;
            var branch = _rng.Next(2) == 0 ? Branch.A : Branch.B;
            // Only when there is a known opponent to measure against - a ghost
            // round is no reason to gamble.
            if (Profile.SimulatesBranches && match.OpponentBoard(playerIndex).Count > 0) {
                // Both branches are scored against the same seed so the comparison is paired; the
                // unit is reset to None before the real choice is made.
                var seeds = _rng.NextULong();
                unit.Branch = Branch.A;
                var a = Evaluate(match, playerIndex, DefaultLayout(player), seeds);
                unit.Branch = Branch.B;
                var b = Evaluate(match, playerIndex, DefaultLayout(player), seeds);
                unit.Branch = Branch.None;
                branch = b > a ? Branch.B : Branch.A;
            }
            match.ChooseBranch(playerIndex, unit.Id, branch);
        }
    }

    int WeakestFieldedCost(Player p) {
        var units = Strongest(p);
        var weakest = int.MaxValue;
        foreach (var u in units) weakest = Math.Min(weakest, u.Def.Cost * Unit.Copies(u.Stars));
        return weakest == int.MaxValue ? 0 : weakest;
    }

    static bool SharesTrait(Player p, CreatureDef def) {
        foreach (var u in p.Units())
            if (u.CreatureId != def.Id && (u.Def.Origin == def.Origin || u.Def.Role == def.Role)) return true;
        return false;
    }

    /// <summary>
    /// Sells the weakest bench units until the bench has room. A bot that
    /// keeps pairs holds on to singles that already have a second copy.
    /// </summary>
    static void SellExtras(Match match, int playerIndex, bool keepPairs) {
        var player = match.Players[playerIndex];
        // Adding 1000 lifts any single with a pair above every unpaired unit, so it is sold only
        // when nothing else remains.
        int Value(Unit u) => u.Power + (keepPairs && u.Stars == 1 && player.CountCopies(u.CreatureId, 1) >= 2 ? 1000 : 0);

        // Sells until one bench slot is free; stops if the bench holds nothing or a sale is
        // refused, to avoid looping.
        while (player.FreeBenchSlot() < 0) {
            Unit? worst = null;
            foreach (var u in player.Bench) {
                if (u == null) continue;
                if (worst == null || Value(u) < Value(worst)) worst = u;
            }
            if (worst == null) break;
            if (match.Sell(playerIndex, worst.Id) != ActionError.None) break;
        }
    }

    static List<Unit> ByPower(Player p) {
        var units = p.Units();
        // Ties on power are broken by Id so the order, and every lineup built from it, is
        // deterministic.
        units.Sort((a, b) => { var c = b.Power.CompareTo(a.Power); return c != 0 ? c : a.Id.CompareTo(b.Id); });
        return units;
    }

    /// <summary>Traits shared by at least two distinct creatures of a set of units.</summary>
    static int ActiveSynergies(List<Unit> units) {
        var origins = new Dictionary<Origin, HashSet<string>>();
        var roles = new Dictionary<Role, HashSet<string>>();
        foreach (var u in units) {
            // Counted by distinct creature id, so two copies of one creature do not activate a
            // trait.
            if (!origins.TryGetValue(u.Def.Origin, out var originIds)) origins[u.Def.Origin] = originIds = new HashSet<string>();
            if (!roles.TryGetValue(u.Def.Role, out var roleIds)) roles[u.Def.Role] = roleIds = new HashSet<string>();
            originIds.Add(u.CreatureId);
            roleIds.Add(u.CreatureId);
        }
        var count = 0;
        foreach (var o in origins.Values) if (o.Count >= 2) count++;
        foreach (var r in roles.Values) if (r.Count >= 2) count++;
        return count;
    }

    /// <summary>Power, plus an expected value for trait thresholds.</summary>
    int LineupScore(List<Unit> units) {
        var power = 0;
        foreach (var u in units) power += u.Power;
        // Integer percent scaling: power 200, weight 10 and 3 active traits add 60.
        return power + power * Profile.SynergyWeight * ActiveSynergies(units) / 100;
    }

    List<Unit> Strongest(Player p) {
        var lineup = StrongestByPower(p);
        if (Profile.SynergyWeight <= 0) return lineup;
        var pool = p.Units();
        var best = LineupScore(lineup);
        // A few passes of single swaps are enough here.
        for (var pass = 0; pass < 6; pass++) {
            var swapped = false;
            for (var i = 0; i < lineup.Count; i++) {
                foreach (var u in pool) {
                    if (lineup.Contains(u)) continue;
                    // Greedy hill climb: a single swap is kept only when it strictly raises the
                    // score, and at most 6 passes run.
                    var test = new List<Unit>(lineup) { [i] = u };
                    var score = LineupScore(test);
                    if (score > best) { best = score; lineup = test; swapped = true; }
                }
            }
            if (!swapped) break;
        }
        return lineup;
    }

    static List<Unit> StrongestByPower(Player p) {
        var units = ByPower(p);
        // Only as many units as the player's level fit on the board.
        if (units.Count > p.Level) units.RemoveRange(p.Level, units.Count - p.Level);
        return units;
    }

    List<Placement> DefaultLayout(Player p) => LayoutFor(Strongest(p));

    static List<Placement> LayoutFor(List<Unit> units) {
        var usedCells = new HashSet<int>();
        var layout = new List<Placement>();
        foreach (var u in units) {
            foreach (var cell in Match.PreferredCells(u.Def.Role)) {
                if (!usedCells.Add(cell)) continue;
                // Cells are numbered row times 7 plus column, so cell 15 is column 1, row 2; a
                // unit whose preferred cells are all taken is left out.
                layout.Add(new Placement(u.Id, cell % Arena.Cols, cell / Arena.Cols));
                break;
            }
        }
        return layout;
    }

    /// <summary>
    /// A copy of the layout with a few units moved by a cell or two, each
    /// onto a free cell.
    /// </summary>
    List<Placement> Variant(List<Placement> layout) {
        var r = new List<Placement>(layout);
        var occupied = new HashSet<int>();
        foreach (var pl in r) occupied.Add(pl.Row * Arena.Cols + pl.Col);
        // One move up to one per unit; a move onto an occupied cell is dropped, so fewer units may
        // shift.
        var moves = 1 + _rng.Next(Math.Max(1, r.Count));
        for (var m = 0; m < moves && r.Count > 0; m++) {
            var i = _rng.Next(r.Count);
            var pl = r[i];
            // Shifts up to two columns and one row, clamped to the 7 by 4 half board.
            var col = Math.Max(0, Math.Min(6, pl.Col + _rng.Next(5) - 2));
            var row = Math.Max(0, Math.Min(3, pl.Row + _rng.Next(3) - 1));
            var cell = row * Arena.Cols + col;
            if (occupied.Contains(cell)) continue;
            occupied.Remove(pl.Row * Arena.Cols + pl.Col);
            occupied.Add(cell);
            r[i] = new Placement(pl.UnitId, col, row);
        }
        return r;
    }

    void Arrange(Match match, int playerIndex) {
        var player = match.Players[playerIndex];

        var layout = DefaultLayout(player);
        if (Profile.LayoutTrials > 0 && match.OpponentBoard(playerIndex).Count > 0) {
            var seeds = _rng.NextULong();
            var best = Evaluate(match, playerIndex, layout, seeds);
            // Try each unfielded unit in the lineup's slots, from the last
            // slot up, while trials remain.
            var byPower = ByPower(player);
            var lineup = Strongest(player);
            var tried = 0;
            // Trials are shared between swap tests and layout variants, each up to LayoutTrials.
            for (var slot = lineup.Count - 1; slot >= 0 && tried < Profile.LayoutTrials; slot--) {
                foreach (var u in byPower) {
                    if (lineup.Contains(u)) continue;
                    if (tried++ >= Profile.LayoutTrials) break;
                    var test = new List<Unit>(lineup) { [slot] = u };
                    var score = Evaluate(match, playerIndex, LayoutFor(test), seeds);
                    if (score > best) { best = score; layout = LayoutFor(test); }
                }
            }

            for (var trial = 0; trial < Profile.LayoutTrials; trial++) {
                var test = Variant(layout);
                var score = Evaluate(match, playerIndex, test, seeds);
                if (score > best) { best = score; layout = test; }
            }
        }

        // Mistakes jitter even an optimised layout, and with no opponent data this is the only
        // variation.
        if (layout.Count > 0 && _rng.Chance(Profile.MistakePct)) layout = Variant(layout);
        match.ArrangeBoard(playerIndex, layout);
    }

    /// <summary>The strongest lineup with one creature standing in for a slot.</summary>
    List<Unit> LineupWith(Player p, string id, int slot) {
        var lineup = Strongest(p);
        // A negative Id distinct per slot, clear of real units and of enemy Ids, which start at
        // -1.
        var virt = new Unit { Id = -100000 - slot, CreatureId = id };
        if (p.CountCopies(id, 1) >= 2) {
            // Fusing two singles makes a star-two one - and consumes both, so
            // the lineup without the copy is weaker by more than the card.
            virt.Stars = 2;
            virt.Branch = Branch.A;
            var removed = 0;
            for (var i = lineup.Count - 1; i >= 0 && removed < 2; i--)
                if (lineup[i].CreatureId == id && lineup[i].Stars == 1) { lineup.RemoveAt(i); removed++; }
        }
        lineup.Add(virt);
        if (lineup.Count > p.Level) {
            // The virtual fused unit may outrank fielded units, so the lineup is re-ranked and cut
            // to the level.
            lineup.Sort((a, b) => b.Power.CompareTo(a.Power));
            lineup.RemoveRange(p.Level, lineup.Count - p.Level);
        }
        return lineup;
    }

    /// <summary>
    /// The same objective Evaluate uses, for a hypothetical lineup, summed
    /// over paired seeds.
    /// </summary>
    int EvaluateUnits(Match match, int playerIndex, List<Unit> units, ulong seeds) {
        var byId = new Dictionary<int, Unit>();
        foreach (var u in units) byId[u.Id] = u;
        // Units here may be virtual and absent from the player, so placements resolve through this
        // map instead of player.Find.
        return Evaluate(match, playerIndex, LayoutFor(units), seeds, id => byId[id]);
    }

    /// <summary>
    /// Runs the actual combat and scores the result. Paired seeds make this a
    /// fair comparison between candidate formations.
    /// </summary>
    int Evaluate(Match match, int playerIndex, List<Placement> layout, ulong seeds, Func<int, Unit>? resolve = null) {
        var player = match.Players[playerIndex];
        var spawns = new List<CombatSpawn>();
        foreach (var pl in layout)
            spawns.Add(new CombatSpawn { Team = 0, Unit = resolve != null ? resolve(pl.UnitId) : player.Find(pl.UnitId), Cell = Match.GlobalCell(0, pl.Row * Arena.Cols + pl.Col) });
        foreach (var e in match.OpponentBoard(playerIndex)) {
            // Enemy Ids are shifted negative so they cannot collide with the player's unit Ids in
            // one combat.
            var enemy = new Unit { Id = -e.UnitId - 1, CreatureId = e.CreatureId, Stars = e.Stars, Branch = e.Branch, Awakened = e.Awakened };
            enemy.Items.AddRange(e.Items);
            spawns.Add(new CombatSpawn { Team = 1, Unit = enemy, Cell = Match.GlobalCell(1, e.Row * Arena.Cols + e.Col) });
        }

        var score = 0;
        var bonuses = new[] { player.Bonus, new TeamBonus() };
        for (var k = 0; k < Profile.SimSeeds; k++) {
            // Seed k is seeds plus k, so every candidate sees the same SimSeeds fights.
            var r = CombatSim.Run(spawns, seeds + (ulong)k, false, bonuses, match.Season);
            // A win or a loss outweighs any margin of surviving health.
            score += (r.Winner == 0 ? 1000 : r.Winner == 1 ? -1000 : 0) + r.SurvivorHp[0] - r.SurvivorHp[1];
        }
        return score;
    }
}
