/*
 * Runs the client against a server process and drives it by sending click, type and key commands
 * on labels built with T, then waiting for text on the screen. Server() makes planning long and
 * bots immediate. Client() clears the rules screen, and Play() forfeits one training game so the
 * profile records one loss. The tests cover claiming a device profile for a guest, linking an
 * email with the code read from the server's output, a second device meeting a linked account, and
 * deleting the account.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static Mibera.Tests.Built;

namespace Mibera.Tests;

// A new user's steps against the server stand-in: planning long enough to forfeit, bots at once.
public class AccountTests
{
    static ServerProc Server() => ServerProc.Start("--planning", "60", "--bot-wait", "0.5");

    static ClientProc Client(ServerProc server, params string[] flags)
    {
        // Every client runs in English, with extra flags appended.
        var c = ClientProc.Start(server.Url, new[] { "-lang", "en" }.Concat(flags).ToArray());
        // The rules open on a new device once the sign-in has booted.
        Assert.True(c.WaitFor(T("tuto.skip"), 30));
        c.Send("click " + T("tuto.skip"));
        return c;
    }

    // One game played (forfeited at once), so the profile has progress of its own.
    static void Play(ClientProc c)
    {
        // Starts training, forfeits and confirms, returns to the lobby, then waits for the lobby
        // to show 0 wins and 1 loss.
        c.Send("click " + T("lobby.training"));
        Assert.True(c.WaitFor(T("match.forfeit"), 30));
        c.Send("click " + T("match.forfeit"));
        c.Send("click " + T("match.forfeitYes"));
        Assert.True(c.WaitFor(T("match.toLobby"), 20));
        c.Send("click " + T("match.toLobby"));
        Assert.True(c.WaitFor(Record(1), 20));
    }

    static string Record(int losses) => T("lobby.record", "w", 0, "l", losses);

    [Fact]
    public void BootClaimsTheDevicesProfileForTheGuestAndAForcedProfileSkipsSignIn()
    {
        using var server = Server();
        // Both clients share one data folder, so the signed-in client opens the profile the
        // offline one played.
        string data = Directory.CreateTempSubdirectory().FullName;
        using (var offline = Client(server, "-noauth", "-data", data)) Play(offline);
        using (var guest = ClientProc.Start(server.Url, "-lang", "en", "-data", data))
        {
            Assert.True(guest.WaitFor(Record(1), 30));
            guest.Send("click " + T("account.title"));
            Assert.True(guest.WaitFor(T("account.guest"), 10));
        }
        // The prefs file in the data folder must hold the mibera.claimed key after the guest boot.
        Assert.Contains("mibera.claimed", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
        // A forced profile shows the account panel as offline.
        using var forced = Client(server, "-profile", "p1");
        forced.Send("click " + T("account.title"));
        Assert.True(forced.WaitFor(T("account.offline"), 10));
    }

    [Fact]
    public void AGuestLinksAnEmailKeepingItsProfileThenSignsOutToANewGuest()
    {
        using var server = Server();
        using var c = Client(server);
        Play(c);
        c.Send("click " + T("account.title"));
        Assert.True(c.WaitFor(T("account.guestHint"), 10));
        c.Send("key Escape");
        // The key acts on the next frame.
        Assert.True(SpinWait.SpinUntil(() => !c.Screen().Contains(T("account.guestHint")), 5000));

        c.Send("click " + T("account.title"));
        c.Send("click " + T("account.email"));
        c.Send("type ana@example.org");
        c.Send("click " + T("account.sendCode"));
        Assert.True(c.WaitFor(T("account.codePrompt", "email", "ana@example.org"), 10));
        // A wrong code is refused first; the real one is read from the server's output.
        c.Send("type 000000");
        c.Send("click " + T("account.verify"));
        Assert.True(c.WaitFor(T("account.badCode"), 10));
        string code = Regex.Match(server.Output(), @"ana@example\.org: your code is (\d+)").Groups[1].Value;
        c.Send("type " + code);
        c.Send("click " + T("account.verify"));
        Assert.True(c.WaitFor(T("account.linked"), 10));
        c.Send("click " + T("account.title"));
        Assert.True(c.WaitFor(T("account.signedIn", "who", "ana@example.org"), 10));
        // After linking, the profile still shows its one loss.
        Assert.Contains(Record(1), c.Screen());

        c.Send("click " + T("account.signOut"));
        // Sign-out is clicked twice; the result is a fresh guest with no losses.
        c.Send("click " + T("account.signOut"));
        Assert.True(c.WaitFor(Record(0), 10));
        c.Send("click " + T("account.title"));
        Assert.True(c.WaitFor(T("account.guestHint"), 10));
    }

    [Fact]
    public void ASecondDevicesProfileMeetsTheAccountThroughTheBrowserAndTheChoiceSettlesIt()
    {
        using var server = Server();
        using (var first = Client(server))
        {
            Play(first);
            first.Send("click " + T("account.title"));
            first.Send("click " + T("account.apple"));
            Assert.True(first.WaitFor(T("account.linked"), 15));
        }
        using var second = Client(server);
        Play(second);
        second.Send("click " + T("account.title"));
        second.Send("click " + T("account.apple"));
        // Closed (the box's unlabelled button) while the browser is open: the conflict still comes up.
        second.Send("click");
        Assert.True(second.WaitFor(T("account.conflictTitle"), 15));
        // The conflict screen shows two identical summaries, one for each side, since each played
        // a single forfeited game.
        string[] screen = second.Screen().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string summary = T("account.summary", "league", T("league.Bronze"), "points", 0, "games", 1, "heroes", 0);
        Assert.Equal(2, screen.Count(l => l == summary));
        // The account's name is read from the line after the dash, and after keeping the account,
        // that name must appear.
        string account = screen.Single(l => l.StartsWith(T("account.title") + " — ")).Split(" — ")[1];
        Assert.Contains(T("account.guest") + " — ", string.Join("\n", screen));

        second.Send("click " + T("account.keepAccount"));
        Assert.True(second.WaitFor(account, 10));
        second.Send("click " + T("account.title"));
        Assert.True(second.WaitFor(T("account.signedIn", "who", "Apple"), 10));
    }

    [Fact]
    public void DeletingTheAccountLeavesAFreshProfile()
    {
        using var server = Server();
        using var c = Client(server);
        Play(c);
        c.Send("click " + T("account.title"));
        c.Send("click " + T("account.delete"));
        // After confirming deletion, the client shows a new guest with no losses.
        c.Send("click " + T("account.deleteYes"));
        Assert.True(c.WaitFor(Record(0), 10));
        c.Send("click " + T("account.title"));
        Assert.True(c.WaitFor(T("account.guestHint"), 10));
    }
}
