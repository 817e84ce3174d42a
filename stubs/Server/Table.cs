// Stand-in for the game server and the sign-in service: one match, its round clock and what each seat sees.
using Evolve.Sim;
using Mibera.Client;
using Newtonsoft.Json.Linq;

namespace Server;

public sealed class Seat {
  public Table Table;
  public int Index, Points, Rating, ReadyRound;
  public string Token, ProfileId, Name, League;
  public SimpleBot Bot;
  public bool HoldForfeit, Settled;
  public ChestAwardDto Chests;
  public RatingChangeDto Change;

  public StateDto State() => Table.State(this);
  public ActionResult Act(JObject body) => Table.Act(this, body);
  public void Ready(int? round) => Table.Ready(this, round);
  public ActionResult Forfeit() => Table.Forfeit(this);
  public Mibera.Client.RoundResult Round(int n) => Table.Round(this, n);
}

public sealed class Table {
  static readonly Dictionary<string, Seat> ByToken = new();
  static readonly List<Table> All = new();
  public readonly Seat[] Seats;
  readonly Match M;
  readonly string Mode;
  string Phase = "Planning";   // Planning | Battle (the fight of round Shown is on screen) | Over
  long Deadline;
  int Shown;

  public Table(string mode, List<Profile> humans) {
    Mode = mode;
    var rnd = Game.Rnd;
    var league = humans[0].League;
    M = new Match((ulong)rnd.NextInt64(), Match.DefaultPlayers, Game.Season);
    Seats = new Seat[M.Players.Length];
    for (int i = 0; i < Seats.Length; i++) {
      var s = Seats[i] = new Seat { Table = this, Index = i };
      if (i < humans.Count) {
        var p = humans[i];
        (s.ProfileId, s.Name, s.League, s.Points, s.Rating) = (p.Id, p.Name, p.League.ToString(), p.Points, p.Rating);
        ByToken[s.Token = Guid.NewGuid().ToString("N")] = s;
        M.SetCollection(i, p.Levels, Collection.LevelCap(p.League));
      } else {
        s.Bot = new SimpleBot((ulong)rnd.NextInt64(), mode == "tutorial" ? BotProfile.Tutorial() : BotProfile.ForLeague(league));
        (s.Name, s.League, s.Rating) = (PlayerNames.Generate(rnd.Next), league.ToString(), Leagues.BotRating(league));
        s.Points = Leagues.Floors[(int)league] + rnd.Next(300);
      }
    }
    Deadline = Program.Now + PlanMs();
    All.Add(this);
  }

  public static Seat SeatOf(string token) => ByToken.TryGetValue(token, out var s) ? s : throw new Status(404, "no_match");
  public static void TickAll() { foreach (var t in All) t.Advance(); }

  IEnumerable<Seat> Humans => Seats.Where(s => s.Bot == null);
  long PlanMs() => Program.PlanningMs ?? M.PlanningSecondsFor(M.Round) * 1000L;

  // The round clock: planning until the time is up or every living human is ready, then the fight on screen.
  void Advance() {
    long now = Program.Now;
    while (true) {
      if (Phase == "Planning" && M.Phase == MatchPhase.Planning) {
        // Once every human is out nobody watches: the match stays where it is.
        if (!Humans.Any(s => M.Players[s.Index].Alive)) break;
        if (now < Deadline && Humans.Any(s => M.Players[s.Index].Alive && s.ReadyRound < M.Round)) break;
        foreach (var s in Seats)
          if (s.Bot != null && M.Players[s.Index].Alive) s.Bot.Plan(M, s.Index);
        Shown = M.Round;
        var round = M.EndPlanning();
        // Replay ticks at 20 a second, the intro and the hold after it.
        long show = Humans.Select(s => round.FightOf(s.Index)?.Combat).Where(c => c != null)
          .Select(c => c.Ticks * 50L + 3600 + 2200).DefaultIfEmpty(0).Max();
        Phase = "Battle";
        Deadline = now + (Program.FightMs ?? show);
      } else if (Phase == "Battle" && now >= Deadline) {
        Phase = "Planning";
        Deadline = now + PlanMs();
        foreach (var s in Humans)
          if (s.HoldForfeit) { s.HoldForfeit = false; M.Forfeit(s.Index); }
      } else break;
    }
    if (Phase == "Planning" && M.Phase == MatchPhase.Over) Phase = "Over";
    foreach (var s in Humans)
      if (!s.Settled && M.Players[s.Index].Placement != 0) Settle(s);
  }

  // A human's match is over: record, ranked points, chests into the free slots.
  void Settle(Seat s) {
    s.Settled = true;
    if (!Game.TryGet(s.ProfileId, out var p)) return;
    int place = M.Players[s.Index].Placement;
    bool won = place <= Leagues.WinningPlaces;
    p.Games++;
    if (won) p.Wins++; else p.Losses++;
    if (Mode == "ranked") {
      int before = p.Points;
      p.Points = Leagues.PointsForPlacement(before, place);
      p.Rating = Leagues.RatingAfter(p.Rating, (int)Seats.Where(o => o != s).Average(o => o.Rating), won ? GameOutcome.Win : GameOutcome.Loss);
      if (p.League > p.Best) p.Best = p.League;
      s.Change = new RatingChangeDto {
        pointsBefore = before, pointsAfter = p.Points, leagueBefore = Leagues.FromPoints(before).ToString(), leagueAfter = p.League.ToString(),
      };
    }
    s.Chests = new ChestAwardDto();
    foreach (var kind in Collection.ChestsForPlacement(place, Game.NewRng()))
      if (Game.Give(p, kind)) s.Chests.won.Add(kind.ToString()); else s.Chests.lost++;
  }

  public void Ready(Seat s, int? round) {
    s.ReadyRound = Math.Max(s.ReadyRound, Math.Min(round ?? M.Round, M.Round));
    Advance();
  }

  public ActionResult Act(Seat s, JObject b) {
    Advance();
    int i = s.Index;
    int Int(string key) => (int?)b[key] ?? -1;
    ActionError? error = Phase != "Planning" ? ActionError.NotPlanning : (string)b["cmd"] switch {
      "buy" => M.Buy(i, Int("slot")),
      "sell" => M.Sell(i, Int("unit")),
      "reroll" => M.Reroll(i),
      "xp" => M.BuyXp(i),
      "toBoard" => M.MoveToBoard(i, Int("unit"), Int("col"), Int("row")),
      "toBench" => M.MoveToBench(i, Int("unit"), Int("slot")),
      "branch" => M.ChooseBranch(i, Int("unit"), Enum.TryParse<Branch>((string)b["branch"], out var branch) ? branch : Branch.None),
      "carousel" => M.PickCarousel(i, Int("slot")),
      "augment" => M.ChooseAugment(i, Int("index")),
      "equip" => M.EquipItem(i, Int("item"), Int("unit")),
      _ => null,
    };
    return new ActionResult { error = error == null ? "UnknownCommand" : error == ActionError.None ? null : error.ToString(), state = State(s) };
  }

  // Outside planning the forfeit waits for the next planning, where the rules take it.
  public ActionResult Forfeit(Seat s) {
    Advance();
    var error = ActionError.None;
    if (Phase == "Battle" && M.Players[s.Index].Alive) s.HoldForfeit = true;
    else error = M.Forfeit(s.Index);
    return new ActionResult { error = error == ActionError.None ? null : error.ToString(), state = State(s) };
  }

  public Mibera.Client.RoundResult Round(Seat s, int n) {
    Advance();
    if (n < 1 || n > M.History.Count) throw new Status(404, "no_round");
    var r = M.History[n - 1];
    var dto = new RoundDto { round = r.Round, eliminated = r.Eliminated.ToList(), awakened = r.AwakenedUnitIds.ToList() };
    if (r.FightOf(s.Index) is Fight f) {
      dto.team = f.A == s.Index ? 0 : 1;
      dto.winner = f.Winner;
      dto.ticks = f.Combat?.Ticks ?? 0;
      dto.damage = new[] { f.DamageA, f.DamageB };
      dto.ghost = f.Ghost;
      if (Match.IsMonsterRound(r.Round)) dto.loot = new LootDto { gold = f.LootGold, items = f.LootItems.ToList() };
      if (f.Combat?.Replay is Replay rp)
        dto.replay = new ReplayDto {
          units = rp.Units.Select(u => new ReplayUnitDto {
            id = u.Id, team = u.Team, stars = u.Stars, maxHp = u.MaxHp, maxMana = u.MaxMana, creatureId = u.CreatureId,
            branch = u.Branch.ToString(), awakened = u.Awakened,
          }).ToList(),
          frames = rp.Frames.ToList(),
          events = rp.Events.Select(e => new[] { e.Tick, (int)e.Type, e.Src, e.Dst, e.Amount }).ToList(),
        };
    }
    return new Mibera.Client.RoundResult { round = dto, state = State(s) };
  }

  // -- what a seat sees ---------------------------------------------------

  public StateDto State(Seat s) {
    Advance();
    var p = M.Players[s.Index];
    int round = Phase == "Battle" ? Shown : M.Round;
    return new StateDto {
      round = round, stage = Match.Stage(round), roundInStage = Match.RoundInStage(round), placement = p.Placement,
      myIndex = s.Index, mySeat = s.Index, resultsCount = M.History.Count,
      remainingMs = Phase == "Over" ? 0 : Math.Max(0, Deadline - Program.Now), planningMs = PlanMs(),
      kind = M.HasCarousel(round) ? "carousel" : Match.IsAugmentRound(round) ? "augment" : Match.IsMonsterRound(round) ? "monsters" : "duel",
      carousel = M.Carousel.Select(c => new CarouselDto { creature = c.CreatureId, item = c.Item }).ToList(),
      players = Seats.Select(o => {
        var q = M.Players[o.Index];
        return new PlayerDto {
          seat = o.Index, points = o.Points, hp = Math.Max(0, q.Hp), level = q.Level, placement = q.Placement, streak = q.Streak,
          name = o.Name, league = o.League, alive = q.Alive, me = o == s, opponent = o.Index == p.Opponent,
        };
      }).ToList(),
      phase = Phase, chests = s.Chests, alive = p.Alive, ranked = Mode == "ranked", tutorial = Mode == "tutorial",
      ready = Phase == "Planning" && s.ReadyRound >= M.Round, me = Me(s, p), opponent = Opponent(p), ratingChange = s.Change,
    };
  }

  MeDto Me(Seat s, Player p) {
    var me = new MeDto {
      hp = Math.Max(0, p.Hp), gold = p.Gold, level = p.Level, xp = p.Xp, xpToNext = Match.XpToNext[p.Level], streak = p.Streak,
      league = s.League, name = s.Name, augmentOffer = p.AugmentOffer?.ToList(), carouselPick = p.CarouselPick,
      bench = p.Bench.Select(UnitOf).ToList(), shop = p.Shop.ToList(),
      shopRemaining = p.Shop.Select(id => id == null ? 0 : M.Pool.Remaining(id)).ToList(),
      items = p.ItemBench.ToList(), augments = p.Augments.ToList(),
    };
    for (int k = 0; k < p.Board.Length; k++)
      if (p.Board[k] is Unit u) me.board.Add(new BoardSlotDto { unit = UnitOf(u), col = k % Arena.Cols, row = k / Arena.Cols });
    // Out of the match, the board of the last fight, for the podium.
    if (!p.Alive)
      foreach (var e in p.LastCombatBoard)
        me.board.Add(new BoardSlotDto {
          col = e.Col, row = e.Row,
          unit = new UnitDto { id = e.UnitId, creature = e.CreatureId, branch = e.Branch.ToString(), stars = e.Stars, items = e.Items.ToList(), awakened = e.Awakened },
        });
    foreach (var o in Enum.GetValues<Origin>())
      if (p.Bonus.ExtraOrigin[(int)o] > 0) me.traitBonus[o.ToString()] = p.Bonus.ExtraOrigin[(int)o];
    foreach (var r in Enum.GetValues<Role>())
      if (p.Bonus.ExtraRole[(int)r] > 0) me.traitBonus[r.ToString()] = p.Bonus.ExtraRole[(int)r];
    return me;
  }

  static UnitDto UnitOf(Unit u) => u == null ? null : new UnitDto {
    id = u.Id, creature = u.CreatureId, branch = u.Branch.ToString(), stars = u.Stars, exploit = u.ExploitProgress,
    exploitTarget = u.Def.ExploitTarget, items = u.Items.ToList(), pending = u.PendingBranch, sellValue = Match.SellValue(u), awakened = u.Awakened,
  };

  OpponentDto Opponent(Player p) {
    if (Match.IsMonsterRound(M.Round) || p.Opponent < 0)
      return new OpponentDto { seat = -1, monsters = true, board = Entries(M.MonsterBoard(M.Round)) };
    var o = M.Players[p.Opponent];
    var os = Seats[p.Opponent];
    // A live opponent shows its board as it stands; a ghost, the snapshot it fights with.
    var board = p.OpponentIsGhost ? o.LastCombatBoard : Match.Snapshot(o);
    return new OpponentDto {
      seat = o.Index, hp = Math.Max(0, o.Hp), gold = o.Gold, level = o.Level, streak = o.Streak, points = os.Points,
      league = os.League, name = os.Name, ghost = p.OpponentIsGhost, board = Entries(board),
    };
  }

  static List<BoardEntryDto> Entries(List<BoardEntry> board) => board.Select(e => new BoardEntryDto {
    unitId = e.UnitId, creatureId = e.CreatureId, stars = e.Stars, col = e.Col, row = e.Row, branch = e.Branch.ToString(),
    items = e.Items.ToList(), awakened = e.Awakened,
  }).ToList();
}
