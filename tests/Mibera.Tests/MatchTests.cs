/*
 * Drives the built English client against a fresh server process through a whole match: lobby,
 * queue, planning, fight and end screen. Labels come from en.json in two forms: T cuts them before
 * their first placeholder, and Shown turns them into a regex where placeholders match anything.
 * Gold, Shop and Option read the screen listing by line positions, and Units reads the object
 * listing as name, x and y. Actions go through clicks, keys and mouse steps, with Until and
 * WaitFor polling for results. The Match alias picks Evolve.Sim.Match over the regex Match, whose
 * namespace is imported too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Match = Evolve.Sim.Match;
using Evolve.Sim;
using Mibera.Client;
using Xunit;

namespace Mibera.Tests;

// The match as a player meets it: the client in its host against the server stand-in.
public class MatchTests
{
    // A label cut before its first placeholder, to be found whatever fills it.
    static string T(string key) => Built.T(key).Split('{')[0].Trim();

    // A whole label as a pattern, its placeholders matching whatever fills them.
    static string Shown(string key) => Regex.Replace(Regex.Escape(Built.T(key)), @"\\\{\w+}", ".+");

    /// <summary>
    /// A new profile of "m" plus eight hex digits from a Guid, so each client starts as a new
    /// player.
    /// </summary>
    static ClientProc Start(ServerProc server, params string[] flags) =>
        ClientProc.Start(server.Url, new[] { "-profile", "m" + Guid.NewGuid().ToString("N")[..8], "-lang", "en" }.Concat(flags).ToArray());

    // A new player's lobby, once the rules, the season's news and the name it asks for are put by.
    static ClientProc Lobby(ServerProc server)
    {
        // If any wait fails, the catch disposes the client so its process is stopped, then
        // rethrows the assert's exception.
        var c = Start(server);
        try
        {
            Assert.True(c.WaitFor(T("lobby.training"), 60));
            // The three panels in the order they come: rules skipped, season news closed, name put
            // off.
            foreach (string key in new[] { "tuto.skip", "season.ok", "name.later" })
            {
                Assert.True(c.WaitFor("[" + T(key) + "]", 10));
                c.Send("click " + T(key));
            }
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>
    /// Dropping \r makes each line compare exactly as listed.
    /// </summary>
    static string[] Lines(string screen) => screen.Replace("\r", "").Split('\n');

    // The ready button can be pressed: the planning of a round is up.
    static bool Planning(ClientProc c, double seconds) => Until(() => Lines(c.Screen()).Contains("[" + T("ui.ready") + "]"), seconds);

    // The first choice offered under a panel's title, or null when the panel is not up.
    static string Option(string screen, string title)
    {
        var lines = Lines(screen);
        // The title's pattern is anchored on the whole line, so a title with a placeholder still
        // matches once it is filled.
        int i = Array.FindIndex(lines, l => Regex.IsMatch(l, "^" + Shown(title) + "$"));
        // The first bracketed line after the title is taken as the first choice, so "[Blade]"
        // gives "Blade".
        return i < 0 ? null : lines.Skip(i + 1).First(l => l.StartsWith("[")).Trim('[', ']');
    }

    static int Gold(string screen)
    {
        var lines = Lines(screen);
        // Gold is read three lines below the line that starts with the round label, and parsed as
        // a plain integer.
        return int.Parse(lines[Array.FindIndex(lines, l => l.StartsWith(T("match.round"))) + 3]);
    }

    // The shop's cards in order, their labels and whether they can be bought.
    static List<(string Label, bool On)> Shop(string screen)
    {
        var lines = Lines(screen);
        // The shop's cards are the bracketed lines after the xp button, at most Match.ShopSize of
        // them.
        int xp = Array.FindIndex(lines, l => l.StartsWith("[" + T("ui.xpShort")));
        // The label is cut between "[" and the first "]". "[Name] (off)" gives ("Name", false),
        // and any line not ending in "(off)" counts as buyable.
        return lines.Skip(xp + 1).Where(l => l.StartsWith("[")).Take(Match.ShopSize)
            .Select(l => (l.Substring(1, l.IndexOf(']') - 1), !l.EndsWith("(off)"))).ToList();
    }

    static List<(string Name, int X, int Y)> Units(ClientProc c)
    {
        // Lines not shaped as "name x y" are skipped, and coordinates may be negative.
        return Lines(c.Screen("objects")).Select(l => Regex.Match(l, @"^(\S+) (-?\d+) (-?\d+)$")).Where(m => m.Success)
            .Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))).ToList();
    }

    // One mouse step a frame: the answer to the screen comes after the host has run the step.
    static void Mouse(ClientProc c, int x, int y, string button = "")
    {
        c.Send($"mouse {x} {y} {button}");
        // The listing itself is discarded; the call only waits for the step to be run.
        c.Screen();
    }

    static void Drag(ClientProc c, int x, int y, int toX, int toY)
    {
        Mouse(c, x, y, "down");
        // A midpoint step between press and release: going from (100, 500) to (960, 520), it
        // passes (530, 510).
        Mouse(c, (x + toX) / 2, (y + toY) / 2);
        Mouse(c, toX, toY);
        Mouse(c, toX, toY, "up");
        // An 800 ms pause after release, before the caller reads positions again.
        System.Threading.Thread.Sleep(800);
    }

    static bool Until(Func<bool> test, double seconds)
    {
        // The test runs once at the start, then every 300 ms. It returns true as soon as the test
        // passes, and false once the deadline has passed with it still failing.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!test())
        {
            if (DateTime.UtcNow > until) return false;
            System.Threading.Thread.Sleep(300);
        }
        return true;
    }

    [Fact]
    public void ATrainingMatchStartsFromTheLobbyAndACancelledSearchGoesBack()
    {
        using var server = ServerProc.Start("--bot-wait", "30");
        using var c = Lobby(server);
        c.Send("click " + T("lobby.ranked"));
        // While the search is on, the cancel button is listed; clicking it brings back the lobby's
        // training button.
        Assert.True(c.WaitFor("[" + T("ui.cancel") + "]", 10));
        c.Send("click " + T("ui.cancel"));
        Assert.True(c.WaitFor("[" + T("lobby.training") + "]", 10));
        // Cancelled before the queue has answered: the ticket goes all the same, so another
        // player's ranked search finds nobody to meet.
        c.Send("click " + T("lobby.ranked"));
        c.Send("click " + T("ui.cancel"));
        Assert.True(c.WaitFor("[" + T("lobby.training") + "]", 10));
        using (var other = Lobby(server))
        {
            other.Send("click " + T("lobby.ranked"));
            // The other client's ranked search must not reach planning within 6 s.
            Assert.False(Planning(other, 6));
        }
        // Training then reaches planning and lists the reroll button.
        c.Send("click " + T("lobby.training"));
        Assert.True(Planning(c, 30));
        Assert.Contains("[" + T("ui.rerollShort"), c.Screen());
    }

    [Fact]
    public void PlanningBuysMovesSellsRerollsLevelsEquipsAndTakesTheChoicesOffered()
    {
        // A seeded match deals the same shops each run, so the choices come on the same rounds.
        using var server = ServerProc.Start("--planning", "90", "--bot-wait", "0", "--seed", "1");
        using var c = Lobby(server);
        c.Send("click " + T("lobby.training"));
        // The jobs are listed already sorted, so the last assert can compare them with
        // done.Order().
        string[] jobs = { "augment", "board", "branch", "buy", "carousel", "equip", "reroll", "xp" };
        var done = new HashSet<string>();
        var bought = new Dictionary<string, int>();
        // At most 10 rounds; the loop stops early once all eight jobs are done.
        for (int round = 1; round <= 10 && done.Count < jobs.Length; round++)
        {
            Assert.True(Planning(c, 120));
            if (round == 1)
            {
                int had = Units(c).Count;
                // Alpha1 buys the first shop card, and the unit count must then grow by one.
                c.Send("key Alpha1");
                Assert.True(Until(() => Units(c).Count == had + 1, 5));
                // The newcomer's appearance is let to end before positions are read.
                System.Threading.Thread.Sleep(1000);
                var bench = Units(c);
                // The unit with the smallest Y is dragged to (960, 520). It must end more than 100
                // px lower, and once dragged back it must sit within 4 px of where it started.
                var u = bench.OrderBy(v => v.Y).First();
                Drag(c, u.X, u.Y, 960, 520);
                var placed = Units(c).OrderByDescending(v => v.Y).First();
                Assert.True(placed.Y > u.Y + 100);
                Drag(c, placed.X, placed.Y, u.X, u.Y);
                Assert.Contains(Units(c), v => Math.Abs(v.X - u.X) < 4 && Math.Abs(v.Y - u.Y) < 4);
                // Dropped at (960, 120), the unit goes: the count is back to what it was before
                // the buy.
                Drag(c, u.X, u.Y, 960, 120);
                Assert.Equal(had, Units(c).Count);
                done.Add("board");
            }
            // Up to 12 actions a round, each chosen from a fresh listing in a fixed priority.
            // Offered panels come first, then the empty [] button, then one xp buy, one reroll,
            // and finally card buys.
            for (int tries = 0; tries < 12; tries++)
            {
                string s = c.Screen();
                int gold = Gold(s);
                string pick;
                if ((pick = Option(s, "match.branch")) != null) { c.Send("click " + pick); done.Add("branch"); }
                else if ((pick = Option(s, "match.augment")) != null) { c.Send("click " + pick); done.Add("augment"); }
                else if ((pick = Option(s, "match.carousel")) != null) { c.Send("click " + pick); done.Add("carousel"); }
                else if (Lines(s).Contains("[]"))
                {
                    var target = Units(c)[0];
                    // Clicks the empty-labelled button, then presses and releases on the first
                    // listed unit. The sell value showing up marks the job done.
                    c.Send("click ");
                    Mouse(c, target.X, target.Y, "down");
                    Mouse(c, target.X, target.Y, "up");
                    Assert.True(c.WaitFor(T("match.sellValue"), 5));
                    done.Add("equip");
                }
                else if (!done.Contains("xp") && gold >= Match.XpCost)
                {
                    c.Send("key F");
                    // The xp key must take exactly Match.XpCost gold from what was read before;
                    // the reroll below is checked the same way against RerollCost.
                    Assert.True(Until(() => Gold(c.Screen()) == gold - Match.XpCost, 5));
                    done.Add("xp");
                }
                else if (!done.Contains("reroll") && gold >= Match.RerollCost)
                {
                    c.Send("key D");
                    Assert.True(Until(() => Gold(c.Screen()) == gold - Match.RerollCost, 5));
                    done.Add("reroll");
                }
                else if (!done.Contains("branch") && round > 1 && gold >= 1)
                {
                    // Copies of what was already bought, to make a 2★; otherwise a new shop.
                    var shop = Shop(s);
                    // Picks the first buyable card already bought before, or any buyable card
                    // while nothing has been bought yet. Index 0 is key Alpha1.
                    int i = shop.FindIndex(k => k.On && (bought.ContainsKey(k.Label) || bought.Count == 0));
                    if (i >= 0)
                    {
                        c.Send("key Alpha" + (i + 1));
                        bought[shop[i].Label] = bought.GetValueOrDefault(shop[i].Label) + 1;
                        done.Add("buy");
                    }
                    else if (gold >= Match.RerollCost) c.Send("key D");
                    else break;
                }
                else break;
                System.Threading.Thread.Sleep(600);
            }
            // Space readies; the fight label must show within 30 s.
            c.Send("key Space");
            Assert.True(c.WaitFor(T("ui.fight"), 30));
            // A key skips the fight's intro.
            c.Send("key Return");
        }
        Assert.Equal(jobs, done.Order());
    }

    [Fact]
    public void ReadyStartsTheFightWhichEndsWithTheRoundsResult()
    {
        using var server = ServerProc.Start("--planning", "60", "--bot-wait", "0");
        using var c = Lobby(server);
        c.Send("click " + T("lobby.training"));
        Assert.True(Planning(c, 30));
        c.Send("key Space");
        Assert.True(c.WaitFor(T("ui.fight"), 15));
        // Damage pops over the units: numbers alone on their line.
        Assert.True(Until(() => Regex.IsMatch(c.Screen(), @"\n\d+!?\r?\n"), 30));
        // Any one of the three results ends the fight, and the next round's planning must come
        // back after it.
        string[] outcomes = { T("match.victory"), T("match.defeat"), T("match.draw") };
        Assert.True(Until(() => outcomes.Any(c.Screen().Contains), 60));
        Assert.True(Planning(c, 30));
    }

    [Fact]
    public void AutoplayPlaysARankedMatchToThePodiumAndThePointsThenTheLobby()
    {
        // With --planning 1 and --fight 1, autoplay gets up to 600 s to reach the end screen's
        // button back to the lobby.
        using var server = ServerProc.Start("--planning", "1", "--fight", "1", "--bot-wait", "0");
        using var c = Start(server, "-autoplay", "-ranked");
        Assert.True(c.WaitFor("[" + T("match.toLobby") + "]", 600));
        string end = c.Screen();
        Assert.Contains(T("match.place"), end);
        // The points line is matched as a pattern, whatever numbers fill its placeholders.
        Assert.Matches(Shown("match.points"), end);
        c.Send("click " + T("match.toLobby"));
        Assert.True(c.WaitFor(T("lobby.training"), 10));
    }

    [Fact]
    public void ATutorialMatchShowsTheGuidesSteps()
    {
        using var server = ServerProc.Start("--planning", "30", "--bot-wait", "0");
        using var c = Start(server, "-autoplay", "-tutorial");
        // -autoplay with -tutorial must show the guide's welcome step, and Next must lead to its
        // buy step.
        Assert.True(c.WaitFor(T("guide.welcome"), 60));
        c.Send("click " + T("guide.next"));
        Assert.True(c.WaitFor(T("guide.buy"), 10));
    }

    [Fact]
    public void AForfeitEndsTheMatchAtOnce()
    {
        using var server = ServerProc.Start("--planning", "60", "--bot-wait", "0");
        using var c = Lobby(server);
        c.Send("click " + T("lobby.training"));
        Assert.True(Planning(c, 30));
        c.Send("key Escape");
        // Escape only asks first. The yes button forfeits, and the place must show within 3 s.
        Assert.True(c.WaitFor(T("match.forfeitAsk"), 5));
        c.Send("click " + T("match.forfeitYes"));
        Assert.True(c.WaitFor(T("match.place"), 3));
        c.Send("click " + T("match.toLobby"));
        Assert.True(c.WaitFor(T("lobby.training"), 10));
    }

    [Fact]
    public void TheReplayOnTheWireReadsBackAsTheLibrarysReplay()
    {
        // One unit per team. Unit 1 is brokk at 2 stars on Branch.B, so a branch other than the
        // default goes through the round trip.
        var spawns = new List<CombatSpawn>
        {
            new() { Team = 0, Cell = Match.GlobalCell(0, 3), Unit = new Unit { Id = 1, CreatureId = "brokk", Stars = 2, Branch = Branch.B } },
            new() { Team = 1, Cell = Match.GlobalCell(1, 3), Unit = new Unit { Id = 2, CreatureId = "rosa" } },
        };
        var sim = CombatSim.Run(spawns, 11, true).Replay;
        // The DTO is filled as the wire carries it: frames unchanged, each unit's Branch as a
        // string, and each event as [tick, type, src, dst, amount].
        var dto = new ReplayDto { frames = sim.Frames.ToList() };
        dto.units.AddRange(sim.Units.Select(u => new ReplayUnitDto
        {
            id = u.Id, team = u.Team, stars = u.Stars, maxHp = u.MaxHp, maxMana = u.MaxMana,
            creatureId = u.CreatureId, branch = u.Branch.ToString(), awakened = u.Awakened,
        }));
        dto.events.AddRange(sim.Events.Select(e => new[] { e.Tick, (int)e.Type, e.Src, e.Dst, e.Amount }));

        // ToReplay must give back equal events, equal frames and the same unit fields. The last
        // check shows the branch string parses back to Branch.B.
        var back = MatchScreen.ToReplay(dto);
        Assert.Equal(sim.Events, back.Events);
        Assert.Equal(sim.Frames, back.Frames);
        Assert.Equal(sim.Units.Select(u => (u.Id, u.Team, u.CreatureId, u.Stars, u.Branch, u.MaxHp, u.MaxMana)),
            back.Units.Select(u => (u.Id, u.Team, u.CreatureId, u.Stars, u.Branch, u.MaxHp, u.MaxMana)));
        Assert.Equal(Branch.B, back.Units.Single(u => u.Id == 1).Branch);
    }
}
