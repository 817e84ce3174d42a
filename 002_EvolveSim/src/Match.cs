/*
 * Runs one auto-battler match for 2 to 10 players. It owns the shared unit Pool, the players, the
 * round counter and one seeded Rng, which drives shops, pairings, carousels, loot and combat
 * seeds. StartRound opens each round: it pays income and XP, redraws shops, optionally builds a
 * carousel and augment offers, and pairs opponents. Player actions such as Buy, Sell, MoveToBoard
 * or ChooseAugment are accepted only while Phase is Planning. EndPlanning resolves the carousel,
 * defaults, fusions and auto-placement, runs one CombatSim per pairing, applies damage, loot and
 * streaks, and eliminates players at zero HP. It then starts the next round or ends the match.
 */
namespace Evolve.Sim;

public sealed class Match
{
    public const int DefaultPlayers = 6;
    public const int StartHp = 100;
    public const int StartLevel = 1;
    public const int MaxLevel = 9;
    public const int BenchSize = 9;
    public const int ShopSize = 5;
    public const int RerollCost = 2;
    /// <summary>
    /// Buying XP costs XpCost gold for XpPerBuy points; PassiveXp is added in StartRound from round
    /// 2 onward.
    /// </summary>
    public const int XpCost = 4;
    public const int XpPerBuy = 4;
    public const int PassiveXp = 2;
    public const int MaxInterest = 5;
    /// <summary>
    /// EndPlanning ends the match once Round reaches this value, then ranks the survivors by HP.
    /// </summary>
    public const int MaxRounds = 50;

    public readonly Player[] Players;
    public readonly Pool Pool;
    public readonly SeasonDef Season;
    private readonly Rng _rng;

    public int Round { get; private set; }
    public MatchPhase Phase { get; private set; }
    /// <summary>
    /// EndPlanning appends one RoundResult here per call, including the final one.
    /// </summary>
    public readonly List<RoundResult> History = [];
    /// <summary>
    /// Rebuilt in StartRound and emptied by ResolveCarousel after untaken creatures go back to the
    /// pool.
    /// </summary>
    public List<CarouselSlot> Carousel = [];
    /// <summary>
    /// Stays -2 until the match ends; then it holds the index of the player with placement 1.
    /// </summary>
    public int Winner { get; private set; } = -2;
    /// <summary>
    /// One counter shared by all players, so unit ids are unique within the match; combat stats are
    /// looked up by unit id in Settle.
    /// </summary>
    private int _nextUnitId = 1;

    /// <summary>XP a monter de chaque niveau au suivant, modèle TFT [RIOT].</summary>
    public static readonly int[] XpToNext = [0, 2, 2, 6, 10, 20, 36, 56, 80, 0];

    /// <summary>
    /// Player count must be in 2..10. Each player then gets one drawn 1-cost unit in bench slot 0,
    /// or none if the pool has none left. StartRound then opens round 1, so the match is already in
    /// Planning when construction returns.
    /// </summary>
    public Match(ulong seed, int playerCount = DefaultPlayers, SeasonDef? season = null)
    {
        if (playerCount is < 2 or > 10)
            throw new ArgumentOutOfRangeException(nameof(playerCount));
        _rng = new Rng(seed);
        Season = season ?? SeasonDef.Base;
        Pool = new Pool(playerCount, Season);
        Players = new Player[playerCount];
        for (int i = 0; i < playerCount; i++)
            Players[i] = new Player { Index = i };

        foreach (var p in Players)
        {
            // Season rules are applied once here. Fortune raises every interest cap by one;
            // CrestOfTheMonth grants an extra origin count, and Origin.Wild means no origin.
            if (Season.Rule == SeasonRules.Fortune) p.InterestCap++;
            if (Season.Rule == SeasonRules.CrestOfTheMonth && Season.RuleOrigin != Origin.Wild)
                p.Bonus.ExtraOrigin[(int)Season.RuleOrigin]++;
        }
        foreach (var p in Players)
        {
            var id = Pool.DrawCost(1, _rng);
            if (id != null)
                p.Bench[0] = new Unit { Id = _nextUnitId++, CreatureId = id };
        }

        StartRound();
    }

    /// <summary>Recharge les niveaux de collection d'un joueur, bornés à cap ; les nouveaux héros de la saison ont un niveau minimal.</summary>
    public void SetCollection(int player, IReadOnlyDictionary<string, int>? levels, int cap)
    {
        // Each level is clamped into [1, cap], and only levels above 1 are stored, so a missing
        // key means level 1. With cap 5, a stored 7 becomes 5 and a 1 is dropped.
        var dst = Players[player].Bonus.HeroLevel;
        dst.Clear();
        if (levels == null) return;
        foreach (var kv in levels)
        {
            int lv = Math.Max(1, Math.Min(cap, kv.Value));
            if (lv > 1) dst[kv.Key] = lv;
        }
        // Les nouveaux héros de la saison démarrent au moins à cap - 2.
        int newCap = Math.Max(1, cap - 2);
        // With cap 5, new heroes are raised to at least 3, and higher existing levels are kept.
        // With cap 3 or less, newCap is 1 and nothing is added.
        if (newCap > 1)
            foreach (string id in Season.NewHeroes)
                if (!dst.TryGetValue(id, out var old) || old < newCap) dst[id] = newCap;
    }

    public int AliveCount
    {
        // Counted on each call; EndPlanning reads it both before and after eliminations.
        get { int n = 0; foreach (var p in Players) if (p.Alive) n++; return n; }
    }

    // ---- Structure des manches [MECHANICS §4.1] ----

    /// <summary>Stade d'une manche : 3 manches au stade 1, puis 6 par stade.</summary>
    public static int Stage(int round)
    {
        // Rounds 1–3 are stage 1; from round 4, each block of six rounds is one stage. Rounds 4–9
        // give stage 2, and round 10 gives 2 + 6/6 = 3.
        if (round <= 3) return 1;
        return 2 + (round - 4) / 6;
    }

    public static int RoundInStage(int round)
    {
        // Position 1–6 within the stage: round 10 gives (10 - 4) % 6 + 1 = 1, the first round of
        // stage 3.
        if (round <= 3) return round;
        return (round - 4) % 6 + 1;
    }

    /// <summary>
    /// Rounds 1–3 and each sixth round of a stage (9, 15, …) are monster rounds. From stage 2, a
    /// stage's first round is a carousel and its second is an augment pick through stage 4 (rounds
    /// 5, 11, 17).
    /// </summary>
    public static bool IsMonsterRound(int round) => round <= 3 || RoundInStage(round) == 6;
    public static bool IsCarouselRound(int round) => round > 3 && RoundInStage(round) == 1;
    public static bool IsAugmentRound(int round) => round > 3 && RoundInStage(round) == 2 && Stage(round) <= 4;
    /// <summary>
    /// Under GenerousMarket an extra carousel falls on round 19: stage 2 + 15/6 = 4, position 15 %
    /// 6 + 1 = 4.
    /// </summary>
    public bool HasCarousel(int round) => IsCarouselRound(round)
        || Season.Rule == SeasonRules.GenerousMarket && Stage(round) == 4 && RoundInStage(round) == 4;

    // ---- Or passif [RIOT] ----

    public int PlanningSecondsFor(int round) => HasCarousel(round) && !IsCarouselRound(round) ? 30 : PlanningSeconds(round);

    public static int PlanningSeconds(int round)
    {
        // Stage 1 rounds get 20 seconds, carousel and augment rounds 30, and others 25.
        // PlanningSecondsFor also gives 30 to the extra GenerousMarket carousel.
        if (round <= 3) return 20;
        return IsCarouselRound(round) || IsAugmentRound(round) ? 30 : 25;
    }

    /// <summary>Or gagné <b>au début</b> de la manche (avant le combat) par revenu de base [RIOT §6.2].</summary>
    public static int BaseIncome(int round) => round switch { 1 => 2, 2 => 3, 3 => 4, _ => 5 };

    /// <summary>Intérêts : 1 pièce par tranche de 10 or possédé, plafonnés [RIOT], élargissables par les augmentations.</summary>
    public static int Interest(int gold, int cap) => Math.Min(gold / 10, cap);

    /// <summary>Série (deux victoires ou défaites consécutives ou plus) [RIOT].</summary>
    public static int StreakBonus(int streak) => Math.Abs(streak) switch { >= 5 => 3, 4 => 2, >= 2 => 1, _ => 0 };

    /// <summary>Dégâts de base d'un adversaire [RIOT].</summary>
    public static int StageDamage(int stage) => stage switch { <= 1 => 0, 2 => 2, 3 => 4, 4 => 6, 5 => 8, 6 => 11, _ => 15 };

    // Vente d'un 1★ : son coût ; au-delà, le coût de toutes les copies moins 1.
    public static int SellValue(Unit u) => u.Stars == 1 ? u.Def.Cost : u.Def.Cost * Unit.Copies(u.Stars) - 1;

    /// <summary>Index global [0,56) d'une grille [0,28) : l'équipe est placée au vis-à-vis.</summary>
    public static int GlobalCell(int team, int boardIndex)
    {
        // Team 0 keeps its layout and is shifted down by four rows. Team 1 has its columns
        // mirrored and rows flipped, so its row 0 lands on global row 3, facing team 0's row 0 on
        // row 4. If Arena.Cols is 7, board index 8 (col 1, row 1) maps to (1,5) for team 0 and
        // (5,2) for team 1.
        int col = boardIndex % Arena.Cols, row = boardIndex / Arena.Cols;
        return team == 0 ? Hex.Index(col, row + 4) : Hex.Index(Arena.Cols - 1 - col, 3 - row);
    }

    /// <summary>Cellules libres de l'aire de combat, du centre vers les flancs: mêlée côté front, distance derrière.</summary>
    private static readonly int[] CenterOut = [3, 2, 4, 1, 5, 0, 6];
    public static List<int> PreferredCells(Role role)
    {
        // Guardian, Blade and Beast fill row 0 first, the row GlobalCell places next to the enemy;
        // other roles start from the last row. Within each row, columns go 3,2,4,1,5,0,6, so the
        // centre fills before the flanks.
        bool front = role == Role.Guardian || role == Role.Blade || role == Role.Beast;
        var cells = new List<int>();
        for (int k = 0; k < Arena.Rows; k++)
        {
            int r = front ? k : Arena.Rows - 1 - k;
            foreach (int c in CenterOut) cells.Add(r * Arena.Cols + c);
        }
        return cells;
    }

    // ---- Cycle de manche ----

    private void StartRound()
    {
        // Round is incremented first, so income, shop order, carousel and augment checks all see
        // the new round.
        Round++;
        Phase = MatchPhase.Planning;
        foreach (var p in Players)
            if (p.Alive)
            {
                // Round 1 pays only its base income of 2 gold and grants no passive XP.
                if (Round == 1)
                    p.Gold += BaseIncome(1);
                else
                {
                    // Interest is computed on gold held before this payment. Example: round 5 with
                    // 37 gold, cap 5, streak -3 and last fight lost gives 5 + 3 + 1 + 0 = 9 gold,
                    // plus GoldPerRound.
                    p.Gold += BaseIncome(Round) + Interest(p.Gold, p.InterestCap) + StreakBonus(p.Streak)
                            + (p.WonLast ? 1 : 0) + p.GoldPerRound;
                    AddXp(p, PassiveXp);
                }
                // Last round's carousel pick and augment offer are cleared so they cannot carry
                // over; OfferAugments sets a new offer on augment rounds.
                p.CarouselPick = -1;
                p.AugmentOffer = null;
            }

        // La boutique partagée : chacun rend d'abord, puis le tirage commence par un joueur différent à chaque manche.
        foreach (var p in Players) ReturnShop(p);
        int n = Players.Length;
        for (int k = 0; k < n; k++)
        {
            // With six players, round 2 draws in order 2,3,4,5,0,1 and round 3 starts at player 3;
            // eliminated players keep empty shops.
            var p = Players[(Round + k) % n];
            if (p.Alive) DrawShop(p);
        }
        // Each carousel creature is taken out of the pool now and held until ResolveCarousel.
        Carousel = HasCarousel(Round) ? BuildCarousel() : [];
        if (IsAugmentRound(Round)) OfferAugments();
        Pair();
    }

    private void Pair()
    {
        var alive = new List<int>();
        foreach (var p in Players)
        {
            // Opponent -1 means no player opponent. It stays so on monster rounds and when fewer
            // than two players are alive, and EndPlanning and OpponentBoard then use monsters.
            p.Opponent = -1;
            p.OpponentIsGhost = false;
            if (p.Alive) alive.Add(p.Index);
        }
        if (IsMonsterRound(Round) || alive.Count < 2) return;
        List<int>? arrangement = null;
        // Runs up to 20 Fisher–Yates shuffles of the alive list, rejecting any in which a pair
        // repeats LastOpponent. With only two alive, a rematch is accepted at once; after 20
        // failures the last shuffle is kept.
        for (int tries = 0; tries < 20; tries++)
        {
            arrangement = [.. alive];
            for (int k = arrangement.Count - 1; k > 0; k--)
            {
                int j = _rng.Next(k + 1);
                (arrangement[k], arrangement[j]) = (arrangement[j], arrangement[k]);
            }
            bool rematch = false;
            for (int k = 0; k + 1 < arrangement.Count; k += 2)
                if (Players[arrangement[k]].LastOpponent == arrangement[k + 1] && arrangement.Count > 2) rematch = true;
            if (!rematch) break; // sinon la dernière affectation est conservée
        }
        // Consecutive entries are paired in both directions.
        for (int k = 0; k + 1 < arrangement!.Count; k += 2)
        {
            Players[arrangement[k]].Opponent = arrangement[k + 1];
            Players[arrangement[k + 1]].Opponent = arrangement[k];
        }
        // With an odd count the last player has no partner and fights a ghost copy of another
        // alive player. The index is drawn below Count - 1, so it is never the player itself, and
        // the copied player is unaffected by that fight.
        if (arrangement.Count % 2 == 1)
        {
            var bye = Players[arrangement[arrangement.Count - 1]];
            bye.Opponent = arrangement[_rng.Next(arrangement.Count - 1)];
            bye.OpponentIsGhost = true;
        }
    }

    private List<CarouselSlot> BuildCarousel()
    {
        var slots = new List<CarouselSlot>();
        int stage = Stage(Round);
        // One slot per alive player. Cost is stage - 1 or stage, clamped to 1..5: stage 2 gives 1
        // or 2, stage 7 gives 5. If that cost is exhausted a 1-cost is tried; if both fail, the
        // carousel is shorter.
        for (int k = 0; k < AliveCount; k++)
        {
            int cost = Math.Max(1, Math.Min(5, stage - 1 + _rng.Next(2))); // stade 2 : 1–2 ; stade 3 : 2–3 ; stade 4 : 3–4
            var id = Pool.DrawCost(cost, _rng) ?? Pool.DrawCost(1, _rng);
            if (id == null) break;
            // The item is a random component, independent of the creature.
            slots.Add(new CarouselSlot { CreatureId = id, Item = _rng.Next(Items.ComponentCount) });
        }
        return slots;
    }

    private void OfferAugments()
    {
        foreach (var p in Players)
        {
            if (!p.Alive) continue;
            var pool = new List<AugmentDef>();
            // Candidates are augments the player does not own and the season enables. Three are
            // drawn without replacement; if fewer exist, the remaining offer entries stay null.
            foreach (var a in Augments.All) if (!p.Augments.Contains(a.Key) && Season.IsAugmentActive(a.Key)) pool.Add(a);
            var offer = new string?[3];
            for (int k = 0; k < 3 && pool.Count > 0; k++)
            {
                int idx = _rng.Next(pool.Count);
                offer[k] = pool[idx].Key;
                pool.RemoveAt(idx);
            }
            p.AugmentOffer = offer;
        }
    }

    private void ReturnShop(Player p)
    {
        for (int k = 0; k < ShopSize; k++)
        {
            // Each filled shop slot held one pool copy, which is returned before the slot is
            // cleared.
            if (p.Shop[k] != null) Pool.Return(p.Shop[k]!, 1);
            p.Shop[k] = null;
        }
    }

    private void DrawShop(Player p)
    {
        // Pool.Draw is given the player's level and may return null; Buy reports EmptySlot for
        // such slots.
        for (int k = 0; k < ShopSize; k++) p.Shop[k] = Pool.Draw(p.Level, _rng);
    }

    // ---- Plateaux ----

    /// <summary>Monstres d'une manche : leur nombre et leurs étoiles croissent avec le stade.</summary>
    public List<BoardEntry> MonsterBoard(int round)
    {
        var board = new List<BoardEntry>();
        int stage = Stage(round);
        // Rounds 1–3 field 2, 3 and 4 monsters; later rounds field 3 + stage, capped at the nine
        // listed cells. Stars are 1 up to stage 2, 2 in stages 3–4 and 3 beyond, and only the
        // first half keeps them. Round 10 (stage 3) gives 6 monsters: k 0–2 at 2★ and k 3–5 at 1★.
        int count = round <= 3 ? round + 1 : Math.Min(9, 3 + stage);
        int stars = stage <= 2 ? 1 : stage <= 4 ? 2 : 3;
        // Cells are listed in filling order and decoded into column and row using Arena.Cols.
        int[] cells = [3, 2, 4, 10, 1, 5, 9, 11, 17];
        for (int k = 0; k < count; k++)
        {
            // Choice depends only on round and position, not the Rng, so OpponentBoard and
            // EndPlanning build the same board for a round.
            var def = Catalog.Monsters[(round * 3 + k) % Catalog.Monsters.Count];
            board.Add(new BoardEntry
            {
                UnitId = 900000 + k,
                CreatureId = def.Id,
                Stars = round <= 3 ? 1 : k < count / 2 ? stars : Math.Max(1, stars - 1),
                Col = cells[k] % Arena.Cols,
                Row = cells[k] / Arena.Cols,
            });
        }
        return board;
    }

    public List<BoardEntry> OpponentBoard(int playerIndex)
    {
        var p = Players[playerIndex];
        // During planning this returns the opponent's LastCombatBoard, the snapshot taken at the
        // previous resolution, not their current board.
        if (IsMonsterRound(Round) || p.Opponent < 0) return MonsterBoard(Round);
        return Players[p.Opponent].LastCombatBoard;
    }

    public static List<BoardEntry> Snapshot(Player p)
    {
        var board = new List<BoardEntry>();
        // Board index k becomes column k % Cols and row k / Cols, the inverse of row * Cols + col.
        // Items are copied into a new list so later equipping leaves the snapshot unchanged.
        for (int k = 0; k < p.Board.Length; k++)
        {
            var u = p.Board[k];
            if (u != null)
                board.Add(new BoardEntry
                {
                    UnitId = u.Id,
                    CreatureId = u.CreatureId,
                    Stars = u.Stars,
                    Branch = u.Branch,
                    Awakened = u.Awakened,
                    Col = k % Arena.Cols,
                    Row = k / Arena.Cols,
                    Items = new List<int>(u.Items),
                });
        }
        return board;
    }

    private static Unit Ghost(BoardEntry e, int idOffset)
    {
        // The caller's offset, 0 for monsters and 500000 for ghost players, shifts the id away
        // from that of the entry it copies.
        var u = new Unit { Id = e.UnitId + idOffset, CreatureId = e.CreatureId, Stars = e.Stars, Branch = e.Branch, Awakened = e.Awakened };
        u.Items.AddRange(e.Items);
        return u;
    }

    // ---- Résolution d'une manche ----

    /// <summary>Fin de la phase de préparation : résout tout et passe à la suivante. [MECHANICS §5]</summary>
    public RoundResult EndPlanning()
    {
        // Callable only during Planning; once Phase is Over, every further call throws.
        if (Phase != MatchPhase.Planning) throw new InvalidOperationException("La partie est terminée.");

        // 1) Carrousel, augmentation par défaut, branche A par défaut, fusions.
        ResolveCarousel();
        foreach (var p in Players)
        {
            if (!p.Alive) continue;
            // A still-pending offer means the player never chose, so its first augment is applied.
            // ChooseAugment clears the offer, which prevents applying a second one.
            if (p.AugmentOffer != null && p.AugmentOffer[0] != null) ApplyAugment(p, p.AugmentOffer[0]!);
            // Units with a pending branch default to A, which makes them eligible for the 2★
            // fusion pass that follows.
            foreach (var u in p.Units())
                if (u.PendingBranch) { u.Branch = Branch.A; u.PendingBranch = false; }
            foreach (var hero in Catalog.Heroes) Fuse(p, hero.Id);
            // Auto-fill runs after fusion, so merged units are the ones considered for empty board
            // cells.
            AutoFill(p); // le placement automatique comble si le joueur ne l'a pas fait [MECHANICS §12.5]
        }
        // Snapshots are taken after every player has fused and auto-filled, so ghosts and next
        // round's OpponentBoard see the boards actually fielded.
        foreach (var p in Players)
            if (p.Alive) p.LastCombatBoard = Snapshot(p);

        // 2) Combats
        var res = new RoundResult { Round = Round };
        int stage = Stage(Round);
        bool monster = IsMonsterRound(Round);
        // fought stops a real opponent from starting its own fight as side A. A ghost's source
        // player is not added, so it still fights its own pairing.
        var fought = new HashSet<int>();
        foreach (var p in Players)
        {
            if (!p.Alive || fought.Contains(p.Index)) continue;
            var fight = new Fight { A = p.Index };
            fought.Add(p.Index);
            var spawns = new List<CombatSpawn>();
            for (int k = 0; k < p.Board.Length; k++)
                if (p.Board[k] != null)
                    spawns.Add(new CombatSpawn { Team = 0, Unit = p.Board[k]!, Cell = GlobalCell(0, k) });

            // Team 1 gets an empty TeamBonus against monsters; against a real or ghost opponent it
            // is replaced with that player's bonus.
            var bonuses = new TeamBonus[] { p.Bonus, new() };

            if (monster || p.Opponent < 0)
            {
                foreach (var e in MonsterBoard(Round))
                    spawns.Add(new CombatSpawn { Team = 1, Unit = Ghost(e, 0), Cell = GlobalCell(1, e.Row * Arena.Cols + e.Col) });
            }
            else
            {
                var opp = Players[p.Opponent];
                fight.B = opp.Index;
                fight.Ghost = p.OpponentIsGhost;
                bonuses[1] = opp.Bonus;
                if (p.OpponentIsGhost)
                    foreach (var e in opp.LastCombatBoard)
                        spawns.Add(new CombatSpawn { Team = 1, Unit = Ghost(e, 500000), Cell = GlobalCell(1, e.Row * Arena.Cols + e.Col) });
                else
                {
                    fought.Add(opp.Index);
                    for (int k = 0; k < opp.Board.Length; k++)
                        if (opp.Board[k] != null)
                            spawns.Add(new CombatSpawn { Team = 1, Unit = opp.Board[k]!, Cell = GlobalCell(1, k) });
                }
            }

            var cr = CombatSim.Run(spawns, _rng.NextULong(), true, bonuses, Season);
            fight.Combat = cr;
            fight.Winner = cr.Winner;

            // A loss costs StageDamage plus the winner's survivors: stage 3 with 4 enemy units
            // left is 4 + 4 = 8. On monster rounds a loss costs 0 in stage 1, else 2 plus
            // surviving monsters. A draw costs both sides StageDamage - 1, floored at 0, with no
            // survivor term.
            int dmgA = monster ? (stage <= 1 ? 0 : 2 + cr.Survivors[1]) : (StageDamage(stage) + cr.Survivors[1]);
            int dmgB = StageDamage(stage) + cr.Survivors[0];
            if (cr.Winner == 1 || cr.Winner < 0) fight.DamageA = cr.Winner < 0 ? Math.Max(0, StageDamage(stage) - 1) : dmgA;
            if (fight.B >= 0 && !fight.Ghost && (cr.Winner == 0 || cr.Winner < 0))
                fight.DamageB = cr.Winner < 0 ? Math.Max(0, StageDamage(stage) - 1) : dmgB;

            // Only monster rounds drop loot, on a win or a loss.
            if (monster) Loot(fight, cr.Winner == 0, stage);
            // Relief reduces each real side's damage separately, after the raw damage is known.
            fight.DamageA = Relief(p, fight.DamageA, stage);
            if (fight.B >= 0 && !fight.Ghost) fight.DamageB = Relief(Players[fight.B], fight.DamageB, stage);
            // A draw passes both won and lost as false, which resets both streaks to 0.
            Settle(p, fight.DamageA, cr.Winner == 0, cr.Winner == 1, cr, 0, res);
            if (fight.B >= 0 && !fight.Ghost)
                Settle(Players[fight.B], fight.DamageB, cr.Winner == 1, cr.Winner == 0, cr, 1, res);
            // LastOpponent feeds the rematch check in the next Pair.
            p.LastOpponent = fight.B;
            if (fight.B >= 0 && !fight.Ghost) Players[fight.B].LastOpponent = p.Index;
            res.Fights.Add(fight);
        }

        // 3) Élimination : les 0 pv sont classés par pv puis par rang de partage [RIOT]
        var zero = new List<Player>();
        foreach (var p in Players) if (p.Alive && p.Hp <= 0) zero.Add(p);
        // Lower HP comes first, ties put the higher index first, and placement counts down from
        // livingCount. With 4 alive and two players at -3 and 0, the one at -3 is 4th and the one
        // at 0 is 3rd.
        zero.Sort((x, y) => x.Hp != y.Hp ? x.Hp.CompareTo(y.Hp) : y.Index.CompareTo(x.Index));
        int livingCount = AliveCount;
        // If every remaining player hit 0, the last in the order is kept alive so the match still
        // has a winner. That is the one with the highest HP, or the lowest index on a tie.
        if (zero.Count == livingCount && livingCount > 0) zero.RemoveAt(zero.Count - 1);
        int placement = livingCount;
        foreach (var p in zero)
        {
            p.Alive = false;
            p.Placement = placement--;
            // Each unit's copies, by star count, and the shop's contents go back to the pool for
            // the others to draw.
            foreach (var u in p.Units()) Pool.Return(u.CreatureId, Unit.Copies(u.Stars));
            Array.Clear(p.Board, 0, p.Board.Length);
            Array.Clear(p.Bench, 0, p.Bench.Length);
            ReturnShop(p);
            res.Eliminated.Add(p.Index);
        }

        // 4) Fin ou manche suivante
        History.Add(res);
        if (AliveCount <= 1 || Round >= MaxRounds)
        {
            Phase = MatchPhase.Over;
            var left = new List<Player>();
            foreach (var p in Players) if (p.Alive) left.Add(p);
            // Survivors, including those left at the round cap, are ranked by HP, highest first.
            left.Sort((x, y) => y.Hp.CompareTo(x.Hp));
            for (int k = 0; k < left.Count; k++) left[k].Placement = k + 1;
            foreach (var p in Players) if (p.Placement == 1) Winner = p.Index;
        }
        else StartRound();
        return res;
    }

    /// <summary>Abandon en cours de partie : classe le joueur au dernier rang encore en jeu sans attendre sa dernière manche. [RIOT]</summary>
    public ActionError Forfeit(int playerIndex)
    {
        if (Phase != MatchPhase.Planning) return ActionError.NotPlanning;
        var p = Players[playerIndex];
        if (!p.Alive) return ActionError.Eliminated;
        // Placement is read before the player is marked dead, giving them the worst place still
        // open: with 5 alive, the forfeiter is 5th.
        p.Placement = AliveCount;
        p.Alive = false;
        p.Hp = 0;
        foreach (var u in p.Units()) Pool.Return(u.CreatureId, Unit.Copies(u.Stars));
        Array.Clear(p.Board, 0, p.Board.Length);
        Array.Clear(p.Bench, 0, p.Bench.Length);
        ReturnShop(p);
        // If one player remains, they win at once and the match ends.
        if (AliveCount <= 1)
        {
            Phase = MatchPhase.Over;
            foreach (var p2 in Players) if (p2.Alive) { p2.Placement = 1; Winner = p2.Index; }
        }
        return ActionError.None;
    }

    private void Settle(Player p, int damage, bool won, bool lost, CombatResult combat, int team, RoundResult result)
    {
        p.Hp -= damage;
        // Streak counts consecutive results: positive for wins, negative for losses. A streak of 2
        // followed by a win becomes 3, -2 followed by a win becomes 1, and a draw resets it to 0.
        p.Streak = won ? (p.Streak > 0 ? p.Streak + 1 : 1) : lost ? (p.Streak < 0 ? p.Streak - 1 : -1) : 0;
        p.WonLast = won;
        // Only board units with combat stats earn their GoldEarned and exploit progress; bench
        // units get nothing.
        foreach (var u in p.Board)
            if (u != null && combat.Stats.TryGetValue(u.Id, out var s))
            {
                p.Gold += s.GoldEarned;
                if (ApplyExploit(u, s, won)) result.AwakenedUnitIds.Add(u.Id);
            }
    }

    private int Relief(Player p, int damage, int stage)
    {
        // Under Relief, the first damaging fight of each stage loses 2 damage, floored at 0, so 5
        // becomes 3 and 1 becomes 0. ReliefStage marks the stage as used, and later hits in it are
        // full.
        if (Season.Rule != SeasonRules.Relief || damage <= 0 || p.ReliefStage == stage) return damage;
        p.ReliefStage = stage;
        return Math.Max(0, damage - 2);
    }

    private void Loot(Fight fight, bool won, int stage)
    {
        var p = Players[fight.A];
        // Always one component, one more for a win from stage 2, and one more under RoyalForge.
        // Gold is 1 + stage on a win, else 1: winning round 9 (stage 2) yields two components and
        // 3 gold.
        int drops = 1 + (won && stage >= 2 ? 1 : 0) + (Season.Rule == SeasonRules.RoyalForge ? 1 : 0);
        for (int k = 0; k < drops; k++)
        {
            int item = _rng.Next(Items.ComponentCount);
            fight.LootItems.Add(item);
            p.ItemBench.Add(item);
        }
        fight.LootGold = won ? 1 + stage : 1;
        p.Gold += fight.LootGold;
    }

    /// <summary>Exploit [MECHANICS §3.4] : avance la progression ; éveillé dès qu'elle atteint la cible.</summary>
    public static bool ApplyExploit(Unit u, UnitCombatStats s, bool teamWon)
    {
        // Awakened units stop tracking and never report again, so each awakening is recorded once.
        if (u.Awakened) return false;
        var def = u.Def;
        switch (def.Exploit)
        {
            case ExploitKind.Kills: u.ExploitProgress += s.Kills; break;
            // Keeps the best single-combat count instead of a sum.
            case ExploitKind.KillsInOneCombat: u.ExploitProgress = Math.Max(u.ExploitProgress, s.Kills); break;
            case ExploitKind.DamageTaken: u.ExploitProgress += s.DamageTaken; break;
            case ExploitKind.DamageDealt: u.ExploitProgress += s.DamageDealt; break;
            case ExploitKind.HealingDone: u.ExploitProgress += s.HealingDone; break;
            case ExploitKind.Casts: u.ExploitProgress += s.Casts; break;
            case ExploitKind.Saves: u.ExploitProgress += s.Saves; break;
            case ExploitKind.Controls: u.ExploitProgress += s.Controls; break;
            // Resets to 0 after any combat the unit did not survive.
            case ExploitKind.ConsecutiveSurvivals: u.ExploitProgress = s.Survived ? u.ExploitProgress + 1 : 0; break;
            case ExploitKind.RoundsWonOnBoard: if (teamWon) u.ExploitProgress++; break;
        }
        // On awakening, progress is capped at the target: reaching target 10 with 13 stores 10.
        if (u.ExploitProgress < def.ExploitTarget) return false;
        u.ExploitProgress = def.ExploitTarget;
        u.Awakened = true;
        return true;
    }

    // ---- Carrousel ----

    private void ResolveCarousel()
    {
        if (Carousel.Count == 0) return;
        var order = new List<Player>();
        foreach (var p in Players) if (p.Alive) order.Add(p);
        // Lowest HP picks first, ties by lower index; a slot taken earlier makes a later player's
        // identical pick invalid.
        order.Sort((x, y) => x.Hp != y.Hp ? x.Hp.CompareTo(y.Hp) : x.Index.CompareTo(y.Index));
        foreach (var p in order)
        {
            int pick = p.CarouselPick;
            if (pick < 0 || pick >= Carousel.Count || Carousel[pick].TakenBy >= 0)
            {
                // The search starts from -1. Cost ties keep the earliest slot, because only a
                // strictly higher cost replaces the choice.
                pick = -1;
                for (int k = 0; k < Carousel.Count; k++) // un pick invalide tombe sur le coût le plus cher encore libre
                    if (Carousel[k].TakenBy < 0 && (pick < 0 || Catalog.Get(Carousel[k].CreatureId).Cost > Catalog.Get(Carousel[pick].CreatureId).Cost)) pick = k;
            }
            if (pick < 0) continue;
            var slot = Carousel[pick];
            slot.TakenBy = p.Index;
            // The component goes to the item bench even when the creature cannot be benched. With
            // no free bench slot, the player gets the creature's cost in gold and the copy returns
            // to the pool.
            p.ItemBench.Add(slot.Item);
            int spot = p.FreeBenchSlot();
            if (spot >= 0) p.Bench[spot] = new Unit { Id = _nextUnitId++, CreatureId = slot.CreatureId };
            else { p.Gold += Catalog.Get(slot.CreatureId).Cost; Pool.Return(slot.CreatureId, 1); }
        }
        // Unclaimed creatures go back to the pool, and emptying Carousel makes PickCarousel reject
        // further picks.
        foreach (var slot in Carousel) if (slot.TakenBy < 0) Pool.Return(slot.CreatureId, 1);
        Carousel = [];
    }

    public ActionError PickCarousel(int playerIndex, int slot)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        if (Carousel.Count == 0) return ActionError.NoCarousel;
        if (slot < 0 || slot >= Carousel.Count) return ActionError.InvalidSlot;
        // Only records the choice. Collisions are settled at resolution, where a taken slot falls
        // back to the costliest free one.
        Players[playerIndex].CarouselPick = slot;
        return ActionError.None;
    }

    public ActionError ChooseAugment(int playerIndex, int index)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        if (p.AugmentOffer == null) return ActionError.NoAugment;
        // Null entries are rejected, since offers built from fewer than three candidates leave
        // them empty.
        if (index < 0 || index >= p.AugmentOffer.Length || p.AugmentOffer[index] == null) return ActionError.InvalidSlot;
        ApplyAugment(p, p.AugmentOffer[index]!);
        return ActionError.None;
    }

    private void ApplyAugment(Player p, string key)
    {
        var def = Augments.Get(key);
        // The offer is cleared before the lookup, so even an unknown key consumes it.
        p.AugmentOffer = null;
        if (def == null) return;
        p.Augments.Add(key);
        p.Gold += def.Gold;
        p.GoldPerRound += def.GoldPerRound;
        p.InterestCap += def.InterestCap;
        if (def.Xp > 0) AddXp(p, def.Xp);
        for (int k = 0; k < def.Components; k++) p.ItemBench.Add(_rng.Next(Items.ComponentCount));
        p.Bonus.Hp += def.Hp;
        p.Bonus.DamagePct += def.DamagePct;
        p.Bonus.Spell += def.Spell;
        p.Bonus.Armor += def.Armor;
        p.Bonus.Mr += def.Mr;
        p.Bonus.AsPct += def.AsPct;
        // Origin.Wild and Role.Beast act as "no crest" values in these two checks.
        if (def.CrestOf != Origin.Wild) p.Bonus.ExtraOrigin[(int)def.CrestOf]++;
        if (def.CrestRole != Role.Beast) p.Bonus.ExtraRole[(int)def.CrestRole]++;
    }

    // ---- Actions pendant la planification ----

    public ActionError EquipItem(int playerIndex, int itemIndex, int unitId)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        if (itemIndex < 0 || itemIndex >= p.ItemBench.Count) return ActionError.InvalidItem;
        var u = p.Find(unitId);
        if (u == null) return ActionError.UnitNotFound;
        int item = p.ItemBench[itemIndex];
        bool comp = Items.Get(item).IsComponent;
        // A component dropped on a unit that already holds a component combines in place with the
        // first one, needing no free slot. Any other item needs room below Items.MaxPerUnit.
        int compSlot = u.Items.FindIndex(i => Items.Get(i).IsComponent);
        if (comp && compSlot >= 0) u.Items[compSlot] = Items.Combine(u.Items[compSlot], item);
        else
        {
            if (u.Items.Count >= Items.MaxPerUnit) return ActionError.ItemsFull;
            u.Items.Add(item);
        }
        // The item leaves the bench only on success, so failed calls lose nothing.
        p.ItemBench.RemoveAt(itemIndex);
        return ActionError.None;
    }

    private ActionError Check(int playerIndex)
    {
        // The index is checked before Players is indexed. Every planning action runs these checks
        // in order: invalid player, wrong phase, eliminated.
        if (playerIndex < 0 || playerIndex >= Players.Length) return ActionError.InvalidPlayer;
        if (Phase != MatchPhase.Planning) return ActionError.NotPlanning;
        if (!Players[playerIndex].Alive) return ActionError.Eliminated;
        return ActionError.None;
    }

    public ActionError Buy(int playerIndex, int slot)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        if (slot < 0 || slot >= ShopSize) return ActionError.InvalidSlot;
        var id = p.Shop[slot];
        if (id == null) return ActionError.EmptySlot;
        var def = Catalog.Get(id);
        if (p.Gold < def.Cost) return ActionError.NotEnoughGold;
        int spot = p.FreeBenchSlot();
        // A full bench still allows the purchase when CountCopies reports at least two 1★ copies;
        // the new unit then merges at once with two existing copies.
        if (spot < 0 && p.CountCopies(id, 1) < 2) return ActionError.BenchFull;

        // Gold and the shop slot are consumed only after every check passes.
        p.Gold -= def.Cost;
        p.Shop[slot] = null;
        var u = new Unit { Id = _nextUnitId++, CreatureId = id };
        if (spot >= 0) p.Bench[spot] = u;
        else
        {
            // Banc plein : fusion immédiate avec deux copies déjà possédées [RIOT]
            var olds = OfCreature(p, id, 1, Branch.None);
            Merge(p, olds[0], olds[1], u);
        }
        // Fuse may chain further merges triggered by this copy.
        Fuse(p, id);
        return ActionError.None;
    }

    public ActionError Sell(int playerIndex, int unitId)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        var u = p.Find(unitId);
        if (u == null) return ActionError.UnitNotFound;
        // A 1★ refunds its cost; higher stars return cost × Unit.Copies(stars) - 1. Items go to
        // the item bench before the unit is removed.
        p.Gold += SellValue(u);
        Pool.Return(u.CreatureId, Unit.Copies(u.Stars));
        p.ItemBench.AddRange(u.Items);
        u.Items.Clear();
        p.Remove(u);
        return ActionError.None;
    }

    public ActionError Reroll(int playerIndex)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        if (p.Gold < RerollCost) return ActionError.NotEnoughGold;
        p.Gold -= RerollCost;
        // The old shop is returned before drawing, so those same copies can reappear.
        ReturnShop(p);
        DrawShop(p);
        return ActionError.None;
    }

    public ActionError BuyXp(int playerIndex)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        // Rejected at MaxLevel before any gold is charged.
        if (p.Level >= MaxLevel) return ActionError.MaxLevel;
        if (p.Gold < XpCost) return ActionError.NotEnoughGold;
        p.Gold -= XpCost;
        AddXp(p, XpPerBuy);
        return ActionError.None;
    }

    private static void AddXp(Player p, int amount)
    {
        if (p.Level >= MaxLevel) return;
        p.Xp += amount;
        // XpToNext[level] is the XP needed to leave that level; surplus carries over and can cross
        // several levels. Level 3 with 5 XP plus 4 gives 9 ≥ 6, so level 4 with 3 XP. Entries 0
        // and 9 are never used as costs, since levels start at 1 and the loop stops at MaxLevel.
        while (p.Level < MaxLevel && p.Xp >= XpToNext[p.Level])
        {
            p.Xp -= XpToNext[p.Level];
            p.Level++;
        }
        // XP is zeroed at the cap so nothing accumulates there.
        if (p.Level >= MaxLevel) p.Xp = 0;
    }

    public ActionError MoveToBoard(int playerIndex, int unitId, int col, int row)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        if (col < 0 || col >= Arena.Cols || row < 0 || row >= Arena.Rows) return ActionError.InvalidCell;
        var p = Players[playerIndex];
        var u = p.Find(unitId);
        if (u == null) return ActionError.UnitNotFound;

        // Board cells are indexed row * Arena.Cols + col, matching Snapshot and PreferredCells.
        int cell = row * Arena.Cols + col;
        var occupant = p.Board[cell];
        int fromBoard = p.BoardIndexOf(u);
        // Board-to-board moves swap with the occupant, or leave the old cell empty; the unit count
        // never changes, so the level cap is not checked.
        if (fromBoard >= 0) { p.Board[fromBoard] = occupant; p.Board[cell] = u; return ActionError.None; }
        // A bench unit may enter an occupied cell even at the cap, since the occupant swaps into
        // its bench slot. An empty cell needs BoardCount below Level.
        if (occupant == null && p.BoardCount >= p.Level) return ActionError.BoardFull;
        p.Bench[p.BenchIndexOf(u)] = occupant;
        p.Board[cell] = u;
        return ActionError.None;
    }

    public ActionError MoveToBench(int playerIndex, int unitId, int slot)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        if (slot < 0 || slot >= BenchSize) return ActionError.InvalidSlot;
        var p = Players[playerIndex];
        var u = p.Find(unitId);
        if (u == null) return ActionError.UnitNotFound;
        var occupant = p.Bench[slot];
        int fromBoard = p.BoardIndexOf(u);
        // The occupant, possibly null, takes the unit's old place on the board or bench, so the
        // board count never grows.
        if (fromBoard >= 0) p.Board[fromBoard] = occupant;
        else p.Bench[p.BenchIndexOf(u)] = occupant;
        p.Bench[slot] = u;
        return ActionError.None;
    }

    public ActionError ChooseBranch(int playerIndex, int unitId, Branch branch)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        if (branch is not (Branch.A or Branch.B)) return ActionError.InvalidBranch;
        var p = Players[playerIndex];
        var u = p.Find(unitId);
        if (u == null) return ActionError.UnitNotFound;
        if (!u.PendingBranch) return ActionError.BranchNotPending;
        u.Branch = branch;
        u.PendingBranch = false;
        // With its branch set, the unit now counts for 2★ fusion, so Fuse runs at once.
        Fuse(p, u.CreatureId);
        return ActionError.None;
    }

    public ActionError ArrangeBoard(int playerIndex, System.Collections.Generic.IList<Placement> placements)
    {
        var err = Check(playerIndex);
        if (err != ActionError.None) return err;
        var p = Players[playerIndex];
        var owned = p.Units();
        // The whole layout is validated before anything changes: at most Level placements, and
        // every other unit must fit on the bench.
        if (placements.Count > p.Level || owned.Count - placements.Count > BenchSize) return ActionError.InvalidLayout;
        var cells = new HashSet<int>();
        var placedUnits = new HashSet<Unit>();
        foreach (var pl in placements)
        {
            if (pl.Col < 0 || pl.Col >= Arena.Cols || pl.Row < 0 || pl.Row >= Arena.Rows) return ActionError.InvalidCell;
            var u = p.Find(pl.UnitId);
            if (u == null) return ActionError.UnitNotFound;
            // A duplicate cell or unit in placements is rejected.
            if (!cells.Add(pl.Row * Arena.Cols + pl.Col) || !placedUnits.Add(u)) return ActionError.InvalidLayout;
        }
        var rest = new List<Unit>();
        // Unplaced units are packed into bench slots from 0, bench units first, then former board
        // units; previous bench positions are not kept.
        foreach (var u in p.Bench) if (u != null && !placedUnits.Contains(u)) rest.Add(u);
        foreach (var u in p.Board) if (u != null && !placedUnits.Contains(u)) rest.Add(u);
        Array.Clear(p.Board, 0, p.Board.Length);
        Array.Clear(p.Bench, 0, p.Bench.Length);
        // owned was captured before the arrays were cleared, so units are looked up there.
        foreach (var pl in placements) p.Board[pl.Row * Arena.Cols + pl.Col] = FindIn(owned, pl.UnitId);
        for (int k = 0; k < rest.Count; k++) p.Bench[k] = rest[k];
        return ActionError.None;
    }

    private static Unit? FindIn(List<Unit> units, int id)
    {
        foreach (var u in units) if (u.Id == id) return u;
        return null;
    }

    // ---- Fusion [MECHANICS §2.4] ----

    private static List<Unit> OfCreature(Player p, string id, int stars, Branch branch)
    {
        // A match needs the same creature, stars and branch. Pending-branch units are excluded, so
        // a fresh 2★ cannot merge until its branch is set.
        var list = new List<Unit>();
        foreach (var u in p.Units())
            if (u.CreatureId == id && u.Stars == stars && u.Branch == branch && !u.PendingBranch) list.Add(u);
        return list;
    }

    /// <summary>Boucle : une fusion peut en permettre une autre au rang suivant.</summary>
    private static void Fuse(Player p, string id)
    {
        // 1★ triples merge first, and 2★ triples merge only within one branch. Seven 1★ copies
        // merge twice, leaving two pending 2★ and one 1★.
        bool again = true;
        while (again)
        {
            again = false;
            var ones = OfCreature(p, id, 1, Branch.None);
            if (ones.Count >= 3) { Merge(p, ones[0], ones[1], ones[2]); again = true; }
            else
                foreach (var b in new[] { Branch.A, Branch.B })
                {
                    var twos = OfCreature(p, id, 2, b);
                    if (twos.Count >= 3) { Merge(p, twos[0], twos[1], twos[2]); again = true; break; }
                }
        }
    }

    private static void Merge(Player p, Unit keep, Unit x, Unit y)
    {
        // keep becomes the merged unit; x and y are removed at the end.
        keep.Stars++;
        // Le palier est intemporel : les copies fondues apportent leur progression
        keep.ExploitProgress = Math.Max(keep.ExploitProgress, Math.Max(x.ExploitProgress, y.ExploitProgress));
        keep.Awakened = keep.Awakened || x.Awakened || y.Awakened;
        // Reaching 2★ clears the branch and marks it pending; ChooseBranch or the default A in
        // EndPlanning must set it.
        if (keep.Stars == 2) { keep.Branch = Branch.None; keep.PendingBranch = true; }
        foreach (var old in new[] { x, y })
        {
            // Items from x and y fill keep up to MaxPerUnit, and any overflow goes to the item
            // bench, so none are lost.
            foreach (int item in old.Items)
                if (keep.Items.Count < Items.MaxPerUnit) keep.Items.Add(item);
                else p.ItemBench.Add(item);
            old.Items.Clear();
        }
        p.Remove(x);
        p.Remove(y);
    }

    /// <summary>Automatisme du mode [RIOT] : à la résolution, les meilleures unités du banc comblent les places libres.</summary>
    private static void AutoFill(Player p)
    {
        // Fills until the board holds Level units or the bench is empty. Each pass moves the
        // highest-Power bench unit, the earliest slot on ties, into its first free preferred cell.
        while (p.BoardCount < p.Level)
        {
            Unit? best = null;
            foreach (var u in p.Bench) if (u != null && (best == null || u.Power > best.Power)) best = u;
            if (best == null) return;
            foreach (int cell in PreferredCells(best.Def.Role))
                if (p.Board[cell] == null)
                {
                    p.Bench[p.BenchIndexOf(best)] = null;
                    p.Board[cell] = best;
                    break;
                }
        }
    }
}
