/*
 * Checks the profile-side rules with worked values: matchmaking by rating with a window that
 * widens over time and a bot fallback, league points and ratings after a game, season resets and
 * rewards, chest drops and openings, hero level costs, cosmetics ownership, and player name
 * generation and validation. Each test calls static helpers or one Matchmaker with fixed inputs or
 * a seeded Rng, so every expected value is exact.
 */
namespace EvolveSim.Tests;

public class ProfileTests
{
    static QueueTicket Ticket(string id, int rating, long at = 0, long botAfter = 0)
        => new() { Id = id, ProfileId = "p." + id, Rating = rating, EnqueuedAtMs = at, BotAfterMs = botAfter };

    [Fact]
    public void MatchmakerPairsTheClosestInAWideningWindowThenABot()
    {
        var mm = new Matchmaker();
        foreach (var t in new[] { Ticket("a", 1000), Ticket("b", 1090), Ticket("c", 1050), Ticket("d", 1300), Ticket("e", 2000) })
            mm.Enqueue(t);
        // Enqueuing a ticket id already queued throws.
        Assert.Throws<InvalidOperationException>(() => mm.Enqueue(Ticket("a", 1000)));
        var first = Assert.Single(mm.Tick(0));
        // At time 0, a (1000) and c (1050) are the closest pair, 50 apart; b and d are 210 apart,
        // too far yet.
        Assert.Equal(("a", "c"), (first.First.Id, first.Second!.Id));
        var second = Assert.Single(mm.Tick(3000));   // window 100 + 3 × 40 takes in 210 apart
        Assert.Equal(("b", "d"), (second.First.Id, second.Second!.Id));
        // e, at 2000, finds no one; with BotAfterMs left at 0, its bot comes at 15_000 and not at
        // 14_999.
        Assert.Empty(mm.Tick(14_999));
        Assert.True(Assert.Single(mm.Tick(15_000)).IsBot);
        mm.Enqueue(Ticket("f", 1000, at: 20_000, botAfter: 1000));
        mm.Enqueue(Ticket("g", 3000, at: 20_000));
        // A cancelled ticket is gone, so a second cancel returns false.
        Assert.True(mm.Cancel("g"));
        Assert.False(mm.Cancel("g"));
        // f's own 1000 ms wait brings its bot at 21_000, leaving the queue empty.
        Assert.True(Assert.Single(mm.Tick(21_000)).IsBot);
        Assert.Equal(0, mm.Count);
    }

    [Fact]
    public void LeaguePointsFollowOutcomeLeagueAndPlace()
    {
        Assert.Equal(League.Platinum, Leagues.FromPoints(950));
        // Legend has no next floor and gives -1.
        Assert.Equal((1200, -1), (Leagues.NextFloor(League.Platinum), Leagues.NextFloor(League.Legend)));
        Assert.Equal(130, Leagues.PointsAfter(100, GameOutcome.Win));
        // Points never fall below 0. A loss costs 20 at 600 points and 25 at 1500.
        Assert.Equal(0, Leagues.PointsAfter(5, GameOutcome.Loss));
        Assert.Equal(580, Leagues.PointsAfter(600, GameOutcome.Loss));
        Assert.Equal(1475, Leagues.PointsAfter(1500, GameOutcome.Loss));
        Assert.Equal(85, Leagues.PointsForPlacement(100, 6));   // losses halved in Bronze
        // Sixth place costs 30 at 700 points, and first place gains 40.
        Assert.Equal(670, Leagues.PointsForPlacement(700, 6));
        Assert.Equal(740, Leagues.PointsForPlacement(700, 1));
        // Between equal ratings, a win adds 16 and a draw changes nothing.
        Assert.Equal(1016, Leagues.RatingAfter(1000, 1000, GameOutcome.Win));
        Assert.Equal(1000, Leagues.RatingAfter(1000, 1000, GameOutcome.Draw));
        Assert.Equal(1300, Leagues.BotRating(League.Gold));
    }

    [Fact]
    public void SeasonResetKeepsPartOfTheLadderAndRewardsTheBestLeague()
    {
        // 550 points are kept as they are, while 1730 drops to 850 and 2500 to 900.
        Assert.Equal(550, SeasonLadder.ResetPoints(550));
        Assert.Equal(850, SeasonLadder.ResetPoints(1730));
        Assert.Equal(900, SeasonLadder.ResetPoints(2500));
        // 1400 falls to 1300, and 800 rises to 850.
        Assert.Equal((1300, 850), (SeasonLadder.ResetRating(1400), SeasonLadder.ResetRating(800)));
        Assert.Empty(SeasonLadder.RewardChests(League.Bronze));
        Assert.Equal([ChestKind.Silver, ChestKind.Gold, ChestKind.Gold, ChestKind.Royal], SeasonLadder.RewardChests(League.Legend));
        // Cosmetic rewards are keys ending in the season id; Silver gives the badge only, and
        // Legend gives five.
        Assert.Equal(["badge.s2"], SeasonLadder.RewardCosmetics(League.Silver, "s2"));
        Assert.Equal(["badge.s2", "frame.s2", "emote.s2", "title.legend.s2", "arena.s2"], SeasonLadder.RewardCosmetics(League.Legend, "s2"));
    }

    [Fact]
    public void ChestsComeByPlaceAndOpenIntoEcusAndCards()
    {
        var rng = new Rng(3);
        // One Rng is shared, so each call consumes draws in turn.
        var won = Collection.ChestsForPlacement(1, rng);
        Assert.Equal(3, won.Count);
        // First place gives three chests, the first at least Gold. Fifth place gives one, and
        // placement 0 gives none.
        Assert.True(won[0] >= ChestKind.Gold);
        Assert.Single(Collection.ChestsForPlacement(5, rng));
        Assert.Empty(Collection.ChestsForPlacement(0, rng));
        var gold = Collection.Open(ChestKind.Gold, rng);
        Assert.InRange(gold.Ecus, 150, 250);
        // A Gold chest's 50 cards are split over exactly four heroes.
        Assert.Equal(50, gold.Cards.Sum(c => c.Value));
        Assert.Equal(4, gold.Cards.Select(c => c.Key).Distinct().Count());
        Assert.True(Catalog.Get(gold.Cards[0].Key).Cost >= 3);   // the guaranteed hero comes first
        var season = new SeasonDef { ActiveHeroes = ["pip", "lila", "brokk"] };
        // With a season given, cards come only from its active heroes.
        Assert.All(Collection.Open(ChestKind.Silver, rng, season).Cards, c => Assert.Contains(c.Key, season.ActiveHeroes));
        // With only those three heroes active, CostOdds is all 100 in its second entry, since
        // every active hero shares one cost.
        Assert.Equal([0, 100, 0, 0, 0, 0], Collection.CostOdds(season));
        // Unlock times are in seconds: 30 minutes for Wood, 12 hours for Royal.
        Assert.Equal((1800, 12 * 3600), (Collection.UnlockSeconds(ChestKind.Wood), Collection.UnlockSeconds(ChestKind.Royal)));
    }

    [Fact]
    public void HeroLevelsCostCardsAndEcusUpToTheLeagueCap()
    {
        Assert.Equal((2, 5), (Collection.CardsFor(1), Collection.EcusFor(1)));
        Assert.Equal((400, 4000), (Collection.CardsFor(8), Collection.EcusFor(8)));
        // At MaxLevel there is nothing left to pay.
        Assert.Equal((0, 0), (Collection.CardsFor(Collection.MaxLevel), Collection.EcusFor(Collection.MaxLevel)));
        Assert.Equal((3, 9), (Collection.LevelCap(League.Bronze), Collection.LevelCap(League.Legend)));
        Assert.Equal((0, 16), (Collection.BonusPct(1), Collection.BonusPct(12)));
    }

    [Fact]
    public void CosmeticsAreOwnedBoughtAndEquipped()
    {
        var none = new HashSet<string>();
        var owned = new HashSet<string> { "arena.nuees", "portrait.ignar" };
        Assert.Equal(58, Cosmetics.All.Count);
        // The default arena counts as owned with an empty set.
        Assert.True(Cosmetics.Owns(none, Cosmetics.DefaultArena));   // free
        Assert.False(Cosmetics.Owns(none, "arena.nuees"));
        Assert.Equal(CosmeticError.None, Cosmetics.CanBuy(none, 1500, "arena.nuees"));
        // arena.nuees costs exactly 1500 écus.
        Assert.Equal(CosmeticError.NotEnoughEcus, Cosmetics.CanBuy(none, 1499, "arena.nuees"));
        Assert.Equal(CosmeticError.Owned, Cosmetics.CanBuy(owned, 9999, "arena.nuees"));
        Assert.Equal(CosmeticError.Unknown, Cosmetics.CanBuy(none, 9999, "arena.nowhere"));
        // Equipping a key under a different kind counts as Unknown.
        Assert.Equal(CosmeticError.Unknown, Cosmetics.CanEquip(owned, "arena.nuees", CosmeticKind.Portrait));
        Assert.Equal(CosmeticError.NotOwned, Cosmetics.CanEquip(none, "arena.nuees", CosmeticKind.Arena));
        // An arena that is not owned falls back to the default.
        Assert.Equal(("arena.nuees", Cosmetics.DefaultArena), (Cosmetics.ArenaOf(owned, "arena.nuees"), Cosmetics.ArenaOf(none, "arena.nuees")));

        string mine = Cosmetics.DefaultPortrait("u1");
        Assert.True(Cosmetics.Get(mine)!.Free);
        // An unowned portrait falls back to the default portrait for "u1".
        Assert.Equal(mine, Cosmetics.PortraitOf(none, "portrait.ignar", "u1", false));
        Assert.Equal("portrait.ignar", Cosmetics.PortraitOf(owned, "portrait.ignar", "u1", false));
        // With the bot flag set, the bot portrait is used even when the choice is owned.
        Assert.Equal(Cosmetics.BotPortrait("u1"), Cosmetics.PortraitOf(owned, "portrait.ignar", "u1", true));
        // Across 100 bot ids, both free and priced portraits must appear.
        var bots = Enumerable.Range(0, 100).Select(i => Cosmetics.Get(Cosmetics.BotPortrait("bot" + i))!).ToList();
        Assert.Contains(bots, c => c.Price > 0);
        Assert.Contains(bots, c => c.Free);
    }

    [Theory]
    [InlineData(0, "Thomas10")]
    [InlineData(7, "Thomas_1")]
    [InlineData(9, "Thomas2000")]
    public void GeneratedNamesFollowTheirStyle(int style, string name)
        => Assert.Equal(name, PlayerNames.Generate(n => n == 10 ? style : 0));

    [Theory]
    [InlineData("  Élodie_7 ", true)]
    [InlineData("ab", false)]
    [InlineData("abcdefghijklmnopq", false)]
    [InlineData("a b", false)]
    [InlineData(" ", false)]
    public void NamesAreThreeToSixteenLettersDigitsOrUnderscores(string name, bool valid)
        => Assert.Equal(valid, PlayerNames.IsValid(name));

    [Fact]
    public void GeneratedNamesAreValidAndKeysIgnoreCaseButKeepAccents()
    {
        var rng = new Rng(8);
        // Twenty names from seed 8 must all pass IsValid.
        Assert.All(Enumerable.Range(0, 20).Select(_ => PlayerNames.Generate(rng.Next)), n => Assert.True(PlayerNames.IsValid(n)));
        // Keys ignore case and surrounding spaces but keep É apart from E.
        Assert.Equal(PlayerNames.Key("ÉLODIE"), PlayerNames.Key(" élodie "));
        Assert.NotEqual(PlayerNames.Key("Elodie"), PlayerNames.Key("Élodie"));
    }
}
