/*
 * Checks the combat simulation and the bot planner. Boards() lays out a fixed three-a-side fight
 * that CombatSim.Run plays with and without replay recording, and a board with two units on one
 * cell must be refused. A SimpleBot then plays seat 0 of a match through rounds 1 to 6 under every
 * profile, and the seat's state is checked after each plan.
 */
namespace EvolveSim.Tests;

public class CombatAndBotTests
{
    /// <summary>
    /// Six spawns: team 0 takes GlobalCell(0, 2..4) with ids 1 to 3, and team 1 takes GlobalCell(1,
    /// 2..4) with ids 11 to 13, so no id or cell repeats.
    /// </summary>
    static List<CombatSpawn> Boards()
    {
        string[] a = ["brokk", "tordin", "gunda"], b = ["grik", "krug", "zula"];
        var spawns = new List<CombatSpawn>();
        for (int k = 0; k < 3; k++)
        {
            spawns.Add(new CombatSpawn { Team = 0, Unit = new Unit { Id = 1 + k, CreatureId = a[k] }, Cell = Match.GlobalCell(0, 2 + k) });
            spawns.Add(new CombatSpawn { Team = 1, Unit = new Unit { Id = 11 + k, CreatureId = b[k] }, Cell = Match.GlobalCell(1, 2 + k) });
        }
        return spawns;
    }

    [Fact]
    public void RunRecordsAReplayAndTheSameSeedGivesTheSameHash()
    {
        var r = CombatSim.Run(Boards(), 7, true);
        Assert.Equal(6, r.Replay.Units.Count);
        Assert.NotEmpty(r.Replay.Events);
        // Each frame holds one leading value plus Replay.Stride values for each of the six units,
        // and the last frame's leading value equals the tick count.
        Assert.All(r.Replay.Frames, f => Assert.Equal(1 + Replay.Stride * 6, f.Length));
        Assert.Equal(r.Ticks, r.Replay.Frames[^1][0]);
        // The same spawns in reverse order with the same seed must give the same hash, winner and
        // ticks, so the list order must not change the fight.
        var reversed = Boards();
        reversed.Reverse();
        var again = CombatSim.Run(reversed, 7, false);
        Assert.Equal((r.Hash, r.Winner, r.Ticks), (again.Hash, again.Winner, again.Ticks));
        Assert.Null(again.Replay);
    }

    [Fact]
    public void TwoUnitsOnOneCellAreRefused()
    {
        var spawns = Boards();
        // spawns[1] is team 1's first unit; giving it the cell of team 0's first unit puts two
        // units on one cell.
        spawns[1].Cell = spawns[0].Cell;
        Assert.Throws<ArgumentException>(() => CombatSim.Run(spawns, 7, false));
    }

    [Theory]
    [InlineData("Tutorial")]
    [InlineData("Bronze")]
    [InlineData("Silver")]
    [InlineData("Gold")]
    [InlineData("Platinum")]
    [InlineData("Diamond")]
    [InlineData("Master")]
    [InlineData("Legend")]
    public void PlanPlaysASeatThroughItsRoundChoices(string profile)
    {
        var m = new Match(11);
        var p = m.Players[0];
        // "Tutorial" has its own profile; every other name is parsed as a League.
        var bot = new SimpleBot(5, profile == "Tutorial" ? BotProfile.Tutorial() : BotProfile.ForLeague(Enum.Parse<League>(profile)));
        // Each EndPlanning moves on one round, so the bot plans rounds 1 through 6.
        while (m.Round <= 6)
        {
            bot.Plan(m, 0);
            // After every plan the board holds 1 to Level units, one bench slot is still free, a
            // carousel pick is set whenever slots are offered, and no augment offer is left open.
            Assert.InRange(p.BoardCount, 1, p.Level);
            Assert.True(p.FreeBenchSlot() >= 0);
            Assert.True(m.Carousel.Count == 0 || p.CarouselPick >= 0);
            Assert.Null(p.AugmentOffer);
            m.EndPlanning();
        }
        Assert.True(p.Units().Count > 1);
        Assert.Single(p.Augments);
    }
}
