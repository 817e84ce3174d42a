/*
 * Drives Match through its public actions and checks the ActionError each one returns, along with
 * the state it leaves. Each test builds a seeded Match (six seats unless a count is given), often
 * writes player fields such as Gold, Level, Hp or Bench directly to reach a case, then calls
 * actions and EndPlanning. EndPlanning resolves the round, and these tests use it for fights,
 * income, carousel picks, augment offers and eliminations.
 */
namespace EvolveSim.Tests;

public class MatchTests
{
    /// <summary>
    /// Seat counts of 1 and 11 must throw ArgumentOutOfRangeException.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(11)]
    public void SeatsOutsideTwoToTenAreRefused(int seats)
        => Assert.Throws<ArgumentOutOfRangeException>(() => new Match(1, seats));

    [Fact]
    public void BotsPlayAMatchToASingleWinner()
    {
        // A new six-seat match starts on round 1 in Planning, and each seat starts with one unit
        // on its bench.
        var m = new Match(42);
        Assert.Equal((1, MatchPhase.Planning), (m.Round, m.Phase));
        Assert.All(m.Players, p => Assert.Equal(1, p.BenchCount));
        // Bot seeds 42001 to 42006 differ by seat and stay fixed, so every run plays the same
        // match.
        var bots = m.Players.Select(p => new SimpleBot(42_000 + (ulong)p.Index + 1)).ToArray();
        // Only living seats plan; the loop ends once EndPlanning leaves Planning.
        while (m.Phase == MatchPhase.Planning)
        {
            for (int i = 0; i < bots.Length; i++)
                if (m.Players[i].Alive) bots[i].Plan(m, i);
            m.EndPlanning();
        }
        Assert.Equal(1, m.Players[m.Winner].Placement);
        // Placements must be 1 to 6 with none repeated. History must hold one entry per round
        // played, and once the match is over, actions return NotPlanning and EndPlanning throws.
        Assert.Equal([1, 2, 3, 4, 5, 6], m.Players.Select(p => p.Placement).Order());
        Assert.Equal(m.Round, m.History.Count);
        Assert.Equal(ActionError.NotPlanning, m.Buy(m.Winner, 0));
        Assert.Throws<InvalidOperationException>(() => m.EndPlanning());
    }

    [Fact]
    public void ShopBuysSellsRerollsAndBuysXp()
    {
        var m = new Match(3);
        var p = m.Players[0];
        // Seat 6 does not exist in a six-seat match, and slot ShopSize is one past the last shop
        // slot.
        Assert.Equal(ActionError.InvalidPlayer, m.Buy(6, 0));
        Assert.Equal(ActionError.InvalidSlot, m.Buy(0, Match.ShopSize));
        Assert.Equal(ActionError.None, m.Buy(0, 0));   // 2 gold, a 1-cost shop at level 1
        // A bought slot is emptied, so buying it again gives EmptySlot.
        Assert.Equal(ActionError.EmptySlot, m.Buy(0, 0));
        // Bench[0] holds the starting unit, so the purchase lands in Bench[1].
        var u = p.Bench[1]!;
        int left = m.Pool.Remaining(u.CreatureId);
        Assert.Equal(ActionError.None, m.Sell(0, u.Id));
        // Selling the 1-cost unit brings gold back to 2 and puts its copy back in the pool.
        Assert.Equal((2, left + 1), (p.Gold, m.Pool.Remaining(u.CreatureId)));
        Assert.Equal(ActionError.UnitNotFound, m.Sell(0, u.Id));
        // A reroll refills every shop slot; the gold left after it cannot pay for another reroll
        // or for XP.
        Assert.Equal(ActionError.None, m.Reroll(0));
        Assert.All(p.Shop, Assert.NotNull);
        Assert.Equal(ActionError.NotEnoughGold, m.Reroll(0));
        Assert.Equal(ActionError.NotEnoughGold, m.BuyXp(0));
        // Exactly XpCost gold is enough.
        p.Gold = Match.XpCost;
        Assert.Equal(ActionError.None, m.BuyXp(0));
        Assert.Equal((3, 0), (p.Level, p.Xp));   // 4 XP: 2 to level 2, 2 more to level 3
        // Once Level is MaxLevel, buying XP is refused.
        p.Level = Match.MaxLevel;
        Assert.Equal(ActionError.MaxLevel, m.BuyXp(0));
    }

    [Fact]
    public void UnitsMoveBetweenBenchAndBoardAndArrange()
    {
        var m = new Match(3);
        var p = m.Players[0];
        var a = p.Bench[0]!;
        m.Buy(0, 0);
        var b = p.Bench[1]!;
        // Cells are given as (column, row); row Arena.Rows is past the last row.
        Assert.Equal(ActionError.InvalidCell, m.MoveToBoard(0, a.Id, 0, Arena.Rows));
        Assert.Equal(ActionError.None, m.MoveToBoard(0, a.Id, 3, 0));
        // Board index is row × Arena.Cols + column, so (3, 0) is index 3.
        Assert.Same(a, p.Board[3]);
        // Level 1 allows one board unit, so b is refused on a free cell.
        Assert.Equal(ActionError.BoardFull, m.MoveToBoard(0, b.Id, 4, 0));
        // An occupied cell swaps the two units: a goes back to b's bench slot, Bench[1].
        Assert.Equal(ActionError.None, m.MoveToBoard(0, b.Id, 3, 0));   // swaps with a
        Assert.Equal((b, a), (p.Board[3], p.Bench[1]));
        Assert.Equal(ActionError.None, m.MoveToBench(0, b.Id, 8));
        Assert.Equal((b, 0), (p.Bench[8], p.BoardCount));
        // BenchSize is one past the last bench slot.
        Assert.Equal(ActionError.InvalidSlot, m.MoveToBench(0, b.Id, Match.BenchSize));

        // At level 1, two units are more than the board allows; at level 2, two units on the same
        // cell are refused.
        Assert.Equal(ActionError.InvalidLayout, m.ArrangeBoard(0, [new(a.Id, 0, 0), new(b.Id, 1, 0)]));
        p.Level = 2;
        Assert.Equal(ActionError.InvalidLayout, m.ArrangeBoard(0, [new(a.Id, 0, 0), new(b.Id, 0, 0)]));
        Assert.Equal(ActionError.UnitNotFound, m.ArrangeBoard(0, [new(999, 0, 0)]));
        // Only a is listed, so b is left off the board and ends as the single bench unit in
        // Bench[0]; a sits at 3 × Cols + 6.
        Assert.Equal(ActionError.None, m.ArrangeBoard(0, [new(a.Id, 6, 3)]));
        Assert.Equal((a, b, 1), (p.Board[3 * Arena.Cols + 6], p.Bench[0], p.BenchCount));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ThreeCopiesFuseIntoATwoStarAwaitingItsBranch(bool fullBench)
    {
        var m = new Match(3);
        var p = m.Players[0];
        // Two pip copies fill slots 0 and 1; with fullBench, the remaining slots get rosa so no
        // slot is free.
        Array.Clear(p.Bench);
        for (int k = 0; k < (fullBench ? Match.BenchSize : 2); k++)
            p.Bench[k] = new Unit { Id = 100 + k, CreatureId = k < 2 ? "pip" : "rosa" };
        (p.Shop[0], p.Shop[1], p.Gold) = ("pip", "lila", 2);
        // A full bench takes only a copy that fuses at once.
        Assert.Equal(fullBench ? ActionError.BenchFull : ActionError.None, m.Buy(0, 1));
        // The third pip fuses with the two on the bench, so the buy succeeds even when the bench
        // is full.
        Assert.Equal(ActionError.None, m.Buy(0, 0));
        var two = Assert.Single(p.Units(), u => u.CreatureId == "pip");
        // The fused unit is a two-star waiting for a branch; Branch.None is not a valid choice,
        // and a branch can be chosen only once.
        Assert.Equal((2, true), (two.Stars, two.PendingBranch));
        Assert.Equal(ActionError.InvalidBranch, m.ChooseBranch(0, two.Id, Branch.None));
        Assert.Equal(ActionError.None, m.ChooseBranch(0, two.Id, Branch.B));
        Assert.Equal(ActionError.BranchNotPending, m.ChooseBranch(0, two.Id, Branch.B));
    }

    [Fact]
    public void CarouselAndAugmentChoicesComeOnTheirRounds()
    {
        var m = new Match(5);
        var p = m.Players[0];
        // No carousel or augment is offered before round 4.
        Assert.Equal(ActionError.NoCarousel, m.PickCarousel(0, 0));
        Assert.Equal(ActionError.NoAugment, m.ChooseAugment(0, 0));
        while (m.Round < 4) m.EndPlanning();
        // Round 4 offers six carousel slots here, and index 6 is one past the last.
        Assert.Equal(6, m.Carousel.Count);
        Assert.Equal(ActionError.InvalidSlot, m.PickCarousel(0, 6));
        Assert.Equal(ActionError.None, m.PickCarousel(0, 2));
        var slot = m.Carousel[2];
        p.Hp = 50;   // the lowest hp picks first
        // The pick is settled during EndPlanning: the slot records seat 0 as taker and its item
        // goes to the seat's item bench.
        m.EndPlanning();
        Assert.Equal(0, slot.TakenBy);
        Assert.Contains(slot.Item, p.ItemBench);

        // An augment offer is then pending; index 3 is out of range, and the choice is stored in
        // Augments and closes the offer.
        var offer = p.AugmentOffer!;
        Assert.Equal(ActionError.InvalidSlot, m.ChooseAugment(0, 3));
        Assert.Equal(ActionError.None, m.ChooseAugment(0, 1));
        Assert.Equal([offer[1]!], p.Augments);
        Assert.Equal(ActionError.NoAugment, m.ChooseAugment(0, 0));
    }

    [Fact]
    public void ComponentsCombineOnAUnitAndItemsStopAtThree()
    {
        var m = new Match(3);
        var p = m.Players[0];
        var u = p.Bench[0]!;
        // Items are equipped by their index on the item bench; 6 is one past the six entries.
        p.ItemBench.AddRange([0, 1, 2, 2, 3, 3]);
        Assert.Equal(ActionError.InvalidItem, m.EquipItem(0, 6, u.Id));
        Assert.Equal(ActionError.UnitNotFound, m.EquipItem(0, 0, 999));
        // Index 0 is equipped six times as the bench shifts up. The components join in pairs on
        // the unit, 0 with 1, 2 with 2 and 3 with 3, into three combined items.
        for (int k = 0; k < 6; k++) Assert.Equal(ActionError.None, m.EquipItem(0, 0, u.Id));
        Assert.Equal([Items.Combine(0, 1), Items.Combine(2, 2), Items.Combine(3, 3)], u.Items);
        // A unit holding three items refuses a fourth.
        p.ItemBench.Add(Items.Combine(4, 4));
        Assert.Equal(ActionError.ItemsFull, m.EquipItem(0, 0, u.Id));
    }

    [Fact]
    public void IncomeAddsInterestStreakAndWinBonus()
    {
        // In a two-seat match, clearing the carousel leaves no pick to settle, and clearing b's
        // bench and board leaves b with no units.
        var m = new Match(4, 2);
        var (a, b) = (m.Players[0], m.Players[1]);
        while (m.Round < 4) m.EndPlanning();
        m.Carousel.Clear();
        Array.Clear(b.Bench);
        Array.Clear(b.Board);
        (a.Gold, a.Streak, b.Gold, b.Streak) = (30, 2, 0, -2);
        m.EndPlanning();   // an empty board loses at once
        // Both streaks grow by one, and b's hp falls by StageDamage(2) plus one for each unit on
        // a's board.
        Assert.Equal((3, -3), (a.Streak, b.Streak));
        Assert.Equal(100 - Match.StageDamage(2) - a.BoardCount, b.Hp);
        Assert.Equal(30 + 5 + 3 + 1 + 1, a.Gold);   // base, interest, streak, win
        // b gets 5 base, no interest on 0 gold and 1 for its loss streak of 3, but no win bonus.
        Assert.Equal(0 + 5 + 0 + 1, b.Gold);
        // 30 gold earned 3 interest, and 99 gold earns only 5 here.
        Assert.Equal(5, Match.Interest(99, 5));
    }

    [Theory]
    [InlineData(new[] { 100, -5, 0, 0 }, new[] { 1, 4, 2, 3 })]   // lower hp, then higher seat, ranks lower
    [InlineData(new[] { -3, 0, -1 }, new[] { 3, 1, 2 })]           // all at 0: the best ranked stays in and wins
    public void EliminationRanksByHpThenSeat(int[] hp, int[] placements)
    {
        // Hp is written directly, including values at or below 0.
        var m = new Match(9, hp.Length);
        for (int k = 0; k < hp.Length; k++) m.Players[k].Hp = hp[k];
        m.EndPlanning();   // stage 1 monsters deal no damage
        // In the first case, seat 1 at -5 is lowest and places 4th. Seats 2 and 3 tie at 0, so the
        // higher seat 3 places 3rd and seat 2 places 2nd, leaving seat 0 first.
        Assert.Equal(placements, m.Players.Select(p => p.Placement));
        Assert.Equal(MatchPhase.Over, m.Phase);
        // Eliminated seats keep no units.
        Assert.All(m.Players.Where(p => !p.Alive), p => Assert.Empty(p.Units()));
    }

    [Fact]
    public void ForfeitTakesTheLastOpenPlace()
    {
        var m = new Match(6, 3);
        var q = m.Players[2];
        string id = q.Bench[0]!.CreatureId;
        // Forfeiting returns the starting bench unit and every shop copy of the same creature to
        // the pool.
        int back = m.Pool.Remaining(id) + 1 + q.Shop.Count(s => s == id);
        Assert.Equal(ActionError.None, m.Forfeit(2));
        // The first seat out in a three-seat match takes 3rd place.
        Assert.Equal((3, back), (q.Placement, m.Pool.Remaining(id)));
        Assert.Equal(ActionError.Eliminated, m.Forfeit(2));
        Assert.Equal(ActionError.Eliminated, m.Buy(2, 0));
        // Seat 0 forfeiting next takes 2nd, which leaves seat 1 the winner and ends the match, so
        // seat 1 can no longer act.
        Assert.Equal(ActionError.None, m.Forfeit(0));
        Assert.Equal((MatchPhase.Over, 1, 2), (m.Phase, m.Winner, m.Players[0].Placement));
        Assert.Equal(ActionError.NotPlanning, m.Forfeit(1));
    }
}
