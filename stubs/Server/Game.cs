// Stand-in for the game server and the sign-in service: profiles, season, collection, queue and claims.
using Evolve.Sim;
using Mibera.Client;
using Newtonsoft.Json.Linq;
using QueueTicket = Mibera.Client.QueueTicket;

namespace Server;

public sealed class Profile {
  public string Id, Name, SeasonId = Game.Season.Id, SeasonBest = "";
  public int Points = Leagues.StartPoints, Rating = Leagues.StartRating, Wins, Losses, Draws, Games, Season = Game.Season.Number, Ecus;
  public int Seen = -1;   // the last season whose screen was acknowledged: its news is shown once
  public League Best;
  public SeasonRewardDto Reward;
  public readonly Dictionary<string, int> Levels = new(), Cards = new();
  public readonly Chest[] Chests = new Chest[Collection.ChestSlots];
  public League League => Leagues.FromPoints(Points);
  public bool Progress => Games > 0 || Ecus > 0 || Cards.Count > 0;
}

public sealed class Chest {
  public ChestKind Kind;
  public long? ReadyAt;   // null while locked
}

public sealed class Ticket {
  public string Id, ProfileId, Token;
  public long Since, Waited;
}

public static class Game {
  // A season with news to tell, as a live one has.
  public static SeasonDef Season = new() { Id = "s1", Number = 1, Rule = SeasonRules.Featured, Featured = { "elinor", "gunda", "zula" } };
  public static readonly Matchmaker Queue = new();
  public static Random Rnd = new();
  static readonly Dictionary<string, Profile> Profiles = new();
  static readonly Dictionary<string, string> Names = new();   // PlayerNames.Key -> profile id
  static readonly Dictionary<string, Ticket> Tickets = new();

  public static Rng NewRng() => new((ulong)Rnd.NextInt64());
  public static bool TryGet(string id, out Profile p) => Profiles.TryGetValue(id, out p);

  // Ids are minted by the client: a profile is made the first time one is seen.
  public static Profile Get(string id) {
    if (!Profiles.TryGetValue(id, out var p)) {
      p = Profiles[id] = new Profile { Id = id };
      do p.Name = PlayerNames.Generate(Rnd.Next); while (Names.ContainsKey(PlayerNames.Key(p.Name)));
      Names[PlayerNames.Key(p.Name)] = id;
    }
    if (p.Season < Season.Number) EndSeason(p);
    return p;
  }

  // The season the profile played is over: points reset, rewards held until the season screen is acknowledged.
  static void EndSeason(Profile p) {
    int before = p.Points;
    p.Points = SeasonLadder.ResetPoints(before);
    p.Rating = SeasonLadder.ResetRating(p.Rating);
    p.Reward = new SeasonRewardDto {
      number = p.Season, pointsBefore = before, pointsAfter = p.Points, best = p.Best.ToString(), leagueAfter = p.League.ToString(),
      cosmetics = SeasonLadder.RewardCosmetics(p.Best, p.SeasonId),
    };
    foreach (var kind in SeasonLadder.RewardChests(p.Best))
      if (Give(p, kind)) p.Reward.chests.Add(kind.ToString());
    p.SeasonBest = p.Best.ToString();
    p.Best = p.League;
    p.Season = Season.Number;
    p.SeasonId = Season.Id;
  }

  public static ProfileDto ProfileOf(string id) {
    var p = Get(id);
    return new ProfileDto {
      id = p.Id, name = p.Name, league = p.League.ToString(), points = p.Points, leagueFloor = Leagues.Floors[(int)p.League],
      nextFloor = Leagues.NextFloor(p.League), wins = p.Wins, losses = p.Losses, draws = p.Draws, season = p.Seen,
      seasonBest = p.SeasonBest, seasonReward = p.Reward,
    };
  }

  public static ProfileDto Ack(string id) {
    var p = Get(id);
    p.Reward = null;
    p.Seen = Season.Number;
    return ProfileOf(id);
  }

  public static SeasonDto SeasonOf() => new() {
    id = Season.Id, rule = Season.Rule, number = Season.Number, startUtc = Season.StartUtc, endUtc = Season.EndUtc, serverNowUtc = DateTime.UtcNow,
    activeHeroes = Catalog.Heroes.Select(h => h.Id).Where(Season.IsHeroActive).ToList(),
    activeAugments = Augments.All.Select(a => a.Key).Where(Season.IsAugmentActive).ToList(),
    featured = Season.Featured.ToList(), newHeroes = Season.NewHeroes.ToList(), ruleOrigin = Season.RuleOrigin.ToString(),
  };

  public static NameResult SetName(string id, string name) {
    var p = Get(id);
    string result = name == null || !PlayerNames.IsValid(name) ? "invalid"
      : Names.TryGetValue(PlayerNames.Key(name), out var owner) && owner != id ? "taken" : "ok";
    if (result == "ok") {
      Names.Remove(PlayerNames.Key(p.Name));
      p.Name = name.Trim();
      Names[PlayerNames.Key(p.Name)] = id;
    }
    return new NameResult { result = result, profile = ProfileOf(id) };
  }

  public static LeaderboardDto Leaderboard(string id) {
    Get(id);
    var order = Profiles.Values.OrderByDescending(p => p.Points).ThenBy(p => p.Name, StringComparer.Ordinal).ToList();
    var board = new LeaderboardDto { myRank = order.FindIndex(p => p.Id == id) + 1 };
    for (int i = 0; i < Math.Min(100, order.Count); i++)
      board.top.Add(new LeaderboardDto.Row { rank = i + 1, points = order[i].Points, name = order[i].Name, league = order[i].League.ToString(), me = order[i].Id == id });
    return board;
  }

  public static void Delete(string id) {
    if (!Profiles.Remove(id, out var p)) return;
    Names.Remove(PlayerNames.Key(p.Name));
    DropTickets(id);
  }

  // -- collection --------------------------------------------------------

  static int Level(Profile p, string hero) => p.Levels.GetValueOrDefault(hero, 1);
  static long UnlockMs(ChestKind kind) => Program.UnlockMs ?? Collection.UnlockSeconds(kind) * 1000L;
  static string StateOf(Chest c) => c.ReadyAt == null ? "locked" : Program.Now < c.ReadyAt ? "unlocking" : "ready";
  static Chest ChestAt(Profile p, int slot) => slot >= 0 && slot < p.Chests.Length ? p.Chests[slot] : null;

  public static bool Give(Profile p, ChestKind kind) {
    int slot = Array.IndexOf(p.Chests, null);
    if (slot >= 0) p.Chests[slot] = new Chest { Kind = kind };
    return slot >= 0;
  }

  public static CollectionDto CollectionOf(Profile p) {
    var dto = new CollectionDto {
      ecus = p.Ecus, cap = Collection.LevelCap(p.League), maxLevel = Collection.MaxLevel, bonusPerLevel = Collection.BonusPctPerLevel,
      slots = Collection.ChestSlots, odds = Collection.CostOdds(Season),
    };
    for (int i = 0; i < p.Chests.Length; i++)
      if (p.Chests[i] is Chest c)
        dto.chests.Add(new ChestDto {
          slot = i, kind = c.Kind.ToString(), state = StateOf(c), durationMs = UnlockMs(c.Kind),
          remainingMs = c.ReadyAt is long at ? Math.Max(0, at - Program.Now) : UnlockMs(c.Kind),
        });
    foreach (var h in Catalog.Heroes) {
      int lv = Level(p, h.Id);
      dto.heroes.Add(new HeroCardDto {
        id = h.Id, cost = h.Cost, level = lv, cards = p.Cards.GetValueOrDefault(h.Id), cardsNeeded = Collection.CardsFor(lv),
        ecusNeeded = Collection.EcusFor(lv), active = Season.IsHeroActive(h.Id),
      });
    }
    return dto;
  }

  public static CollectionResult Unlock(string id, int slot) {
    var p = Get(id);
    var c = ChestAt(p, slot);
    string error = c == null ? "NoChest" : c.ReadyAt != null ? "AlreadyUnlocking" : null;
    if (error == null) c.ReadyAt = Program.Now + UnlockMs(c.Kind);
    return new CollectionResult { error = error, collection = CollectionOf(p) };
  }

  public static ChestOpenResult Open(string id, int slot) {
    var p = Get(id);
    var c = ChestAt(p, slot);
    var result = new ChestOpenResult { error = c == null ? "NoChest" : StateOf(c) != "ready" ? "NotReady" : null };
    if (result.error == null) {
      var content = Collection.Open(c.Kind, NewRng(), Season);
      p.Chests[slot] = null;
      p.Ecus += result.ecus = content.Ecus;
      foreach (var card in content.Cards) {
        p.Cards[card.Key] = p.Cards.GetValueOrDefault(card.Key) + card.Value;
        result.cards.Add(new ChestOpenResult.Card { hero = card.Key, count = card.Value });
      }
    }
    result.collection = CollectionOf(p);
    return result;
  }

  public static CollectionResult Upgrade(string id, string hero) {
    var p = Get(id);
    bool known = hero != null && Catalog.Heroes.Any(h => h.Id == hero);
    int lv = known ? Level(p, hero) : 0, cards = known ? p.Cards.GetValueOrDefault(hero) : 0;
    string error = !known ? "UnknownHero" : lv >= Collection.LevelCap(p.League) ? "MaxLevel"
      : cards < Collection.CardsFor(lv) ? "NotEnoughCards" : p.Ecus < Collection.EcusFor(lv) ? "NotEnoughEcus" : null;
    if (error == null) {
      p.Cards[hero] = cards - Collection.CardsFor(lv);
      p.Ecus -= Collection.EcusFor(lv);
      p.Levels[hero] = lv + 1;
    }
    return new CollectionResult { error = error, collection = CollectionOf(p) };
  }

  // -- queue -------------------------------------------------------------

  public static QueueTicket Enqueue(string id, string mode) {
    if (mode != "training" && mode != "tutorial" && mode != "ranked") throw new Status(400, "bad_mode");
    var p = Get(id);
    DropTickets(id);
    var t = new Ticket { Id = Guid.NewGuid().ToString("N"), ProfileId = id, Since = Program.Now };
    Tickets[t.Id] = t;
    if (mode == "ranked")
      Queue.Enqueue(new Evolve.Sim.QueueTicket { Id = t.Id, ProfileId = id, Rating = p.Rating, League = p.League, EnqueuedAtMs = t.Since });
    else Start(mode, t);
    return new QueueTicket { ticketId = t.Id };
  }

  // One waiting ticket per profile: the client may leave a search without cancelling it.
  static void DropTickets(string id) {
    foreach (var t in Tickets.Values.Where(t => t.ProfileId == id && t.Token == null).ToList()) {
      Queue.Cancel(t.Id);
      Tickets.Remove(t.Id);
    }
  }

  static void Start(string mode, params Ticket[] tickets) {
    var table = new Table(mode, tickets.Select(t => Get(t.ProfileId)).ToList());
    for (int i = 0; i < tickets.Length; i++) {
      tickets[i].Token = table.Seats[i].Token;
      tickets[i].Waited = Program.Now - tickets[i].Since;
    }
  }

  public static QueueStatus StatusOf(string ticket) {
    if (!Tickets.TryGetValue(ticket, out var t)) return new QueueStatus { status = "cancelled" };
    bool matched = t.Token != null;
    return new QueueStatus {
      status = matched ? "matched" : "waiting", token = t.Token, waitedMs = matched ? t.Waited : Program.Now - t.Since,
      found = matched ? Match.DefaultPlayers : 1, size = Match.DefaultPlayers,
    };
  }

  public static void Cancel(string ticket) {
    Queue.Cancel(ticket);
    if (Tickets.TryGetValue(ticket, out var t) && t.Token == null) Tickets.Remove(ticket);
  }

  public static void Tick() {
    // The next season begins as the running one ends, as long; tables keep the season they began with.
    if (DateTime.UtcNow >= Season.EndUtc)
      Season = new SeasonDef { Id = "s" + (Season.Number + 1), Number = Season.Number + 1, Rule = Season.Rule, Featured = Season.Featured,
        StartUtc = Season.EndUtc, EndUtc = Season.EndUtc + (Season.EndUtc - Season.StartUtc) };
    foreach (var pair in Queue.Tick(Program.Now))
      Start("ranked", pair.Second == null ? new[] { Tickets[pair.First.Id] } : new[] { Tickets[pair.First.Id], Tickets[pair.Second.Id] });
    Table.TickAll();
  }

  // -- claim -------------------------------------------------------------

  // The device profile, or the profile of the session before a sign-in, goes into the account's profile.
  public static ClaimDto Claim(string account, JObject body) {
    var mine = Get(account);
    string otherId = (string)body["deviceId"] ?? SignIn.UserOf((string)body["previousToken"], anyAge: true);
    string keep = (string)body["keep"];
    if (otherId == null || otherId == account || !Profiles.TryGetValue(otherId, out var other)) return new ClaimDto { result = "ok" };
    if (keep == null && mine.Progress && other.Progress)
      return new ClaimDto { result = "Conflict", account = Summary(mine), other = Summary(other) };
    Profiles.Remove(otherId);
    DropTickets(otherId);
    if (keep == "other" || keep == null && other.Progress) {
      Names.Remove(PlayerNames.Key(mine.Name));
      Names[PlayerNames.Key(other.Name)] = account;
      other.Id = account;
      Profiles[account] = other;
    } else Names.Remove(PlayerNames.Key(other.Name));
    return new ClaimDto { result = "ok" };
  }

  static ProfileSummaryDto Summary(Profile p) => new() {
    name = p.Name, league = p.League.ToString(), points = p.Points, games = p.Games, ecus = p.Ecus,
    heroes = Catalog.Heroes.Count(h => Level(p, h.Id) > 1 || p.Cards.ContainsKey(h.Id)),
  };
}
