/*
 * Drives the built client in French against a fresh server process in each test, by sending clicks
 * and keys and waiting for text in the screen listing. Lobby starts a client for a named profile
 * and waits for the lobby. Welcome puts by the three panels a new player meets. WinAChest puts a
 * won chest on a profile by calling the server's HTTP API directly, before the client is started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mibera.Tests;

// The client against the server stand-in, driven through the host as a player would.
public class LobbyTests
{
    static ClientProc Lobby(ServerProc server, string profile, params string[] flags)
    {
        // Profile and language come before the caller's flags. ClientProc still gives each client
        // its own fresh data folder.
        var c = ClientProc.Start(server.Url, new[] { "-profile", profile, "-lang", "fr" }.Concat(flags).ToArray());
        // The training button being listed is the sign the lobby is up; the wait allows up to 60
        // s.
        Assert.True(c.WaitFor("[Entraînement]", 60));
        return c;
    }

    // What a new player is shown first: the rules, then the season's news and the name it asks for.
    static void Welcome(ClientProc c)
    {
        // Each panel's button is waited for before it is clicked, in the order the panels come:
        // skip the rules, close the season's news, then put the name off.
        c.Send("click Passer");
        Assert.True(c.WaitFor("[Compris]", 10));
        c.Send("click Compris");
        Assert.True(c.WaitFor("[Plus tard]", 10));
        c.Send("click Plus tard");
    }

    // A training (or ranked) match forfeited at once over the wire: last place, which wins a chest (mostly Wood).
    static async Task WinAChest(ServerProc server, string profile, bool unlock = false, string mode = "training")
    {
        // The trailing slash keeps the api segment, so relative paths such as "queue" resolve
        // under /mibera/api/.
        using var http = new HttpClient { BaseAddress = new Uri(server.Url + "/mibera/api/") };
        http.DefaultRequestHeaders.Add("X-Mibera-Client", "mibera/1.0");
        // With no body this sends a GET, otherwise a POST of the body as JSON. Either way the
        // reply is parsed as one JSON object.
        async Task<JObject> Call(string path, object body = null) => JObject.Parse(await (await (body == null ? http.GetAsync(path)
            : http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")))).Content.ReadAsStringAsync());
        var ticket = (string)(await Call("queue", new { id = profile, mode }))["ticketId"];
        string token;
        while ((token = (string)(await Call("queue/" + ticket))["token"]) == null) await Task.Delay(200);
        // A forfeit sent at once must leave exactly one chest in state.chests.won.
        Assert.Single((await Call($"match/{token}/forfeit", new { }))["state"]["chests"]["won"]);
        if (unlock) await Call("chest/unlock", new { id = profile, slot = 0 });
    }

    [Fact]
    public void NewPlayerReadsTheSeasonOnceChoosesANameAndOpensTheLeaderboard()
    {
        using var server = ServerProc.Start();
        using (var c = Lobby(server, "p1"))
        {
            // The season's points line shows 0 out of 300 for a new player.
            Assert.True(c.WaitFor("0 / 300 pts", 10));
            c.Send("click Passer");
            Assert.True(c.WaitFor("Saison 1", 10));
            c.Send("click Compris");
            Assert.True(c.WaitFor("Votre pseudo", 10));
            // "ab" is refused, then "Zoe_42" is accepted. The leaderboard then lists that name
            // first, at Bronze with 0 points.
            c.Send("type ab");
            c.Send("click Valider");
            Assert.True(c.WaitFor("Pseudo refusé", 10));
            c.Send("type Zoe_42");
            c.Send("click Valider");
            Assert.True(c.WaitFor("Pseudo enregistré", 10));
            c.Send("click Classement");
            Assert.True(c.WaitFor("1. Zoe_42 · Bronze · 0 pts", 10));
            Assert.Contains("Votre rang : 1", c.Screen());
            c.Send("click Fermer");
            c.Send("click Règles");
            c.Send("click Suivant");
            Assert.True(c.WaitFor("La boutique", 10));
        }
        // Seen once: the next visit opens on the lobby alone.
        using (var c = Lobby(server, "p1"))
        {
            // The second client has a new data folder but the same server and profile. It shows
            // the chosen name and no longer lists the season news.
            Assert.True(c.WaitFor("Zoe_42", 10));
            Assert.DoesNotContain("Saison 1", c.Screen());
        }
    }

    [Fact]
    public async Task TheSeasonPlayedEndsWithItsReportBeforeTheNextSeasonsNews()
    {
        using var server = ServerProc.Start("--season", "20", "--bot-wait", "0");
        // One ranked forfeit in season 1. Then /season is polled every 500 ms until its number
        // reaches 2, so the client starts in season 2.
        await WinAChest(server, "p7", mode: "ranked");
        using (var http = new HttpClient())
            while ((int)JObject.Parse(await http.GetStringAsync(server.Url + "/mibera/api/season"))["number"] < 2) await Task.Delay(500);
        using var c = Lobby(server, "p7");
        c.Send("click Passer");
        // The report of the season played comes first, with the best rank reached.
        Assert.True(c.WaitFor("La saison 1 est finie. Meilleur rang : Bronze.", 10));
        string news = c.Screen();
        Assert.Contains("Saison 2", news);
        // Last place at Bronze leaves the points at 0, as the report line gives them.
        Assert.Contains("Points : 0 → 0 (Bronze).", news);
        // Bronze earns no reward chest: the one slot taken holds the match's own.
        Assert.DoesNotContain("Récompense", news);
        c.Send("click Compris");
        Assert.True(c.WaitFor("[Plus tard]", 10));
        c.Send("click Plus tard");
        // The lobby then lists the match's chest, and the report is not listed a second time.
        Assert.True(c.WaitFor("[Déverrouiller]", 10));
        Assert.DoesNotContain("La saison 1 est finie", c.Screen());
    }

    [Fact]
    public async Task AChestWonInAMatchOpensIntoTheCollectionAndUpgradesAHero()
    {
        using var server = ServerProc.Start("--unlock", "1");
        await WinAChest(server, "p2");
        using var c = Lobby(server, "p2");
        Welcome(c);
        // Here the chest is unlocked and opened from the client itself, not over the wire.
        Assert.True(c.WaitFor("[Déverrouiller]", 10));
        c.Send("click Déverrouiller");
        Assert.True(c.WaitFor("[Ouvrir]", 10));
        c.Send("click Ouvrir");
        // The show waits for a click to open, then for one after each card and the écus.
        for (int i = 0; i < 40 && !c.Screen().Contains("[Super !]"); i++)
        {
            c.Send("key Space");
            Thread.Sleep(500);
        }
        c.Send("click Super !");
        c.Send("click Collection");
        Assert.True(c.WaitFor("[Ignar]", 10));
        // \r is dropped so the patterns below can take a bare \n as the line break.
        string shown = c.Screen().Replace("\r", "");
        // rich is a level-1 hero with at least 2 of 2 cards: "[X]\nNiveau 1\n3/2 cartes" gives X,
        // while 0/2 and 1/2 do not match. poor is one with 0/2.
        string rich = Regex.Match(shown, @"\[(\w+)\]\nNiveau 1\n([2-9]|\d\d+)/2 cartes").Groups[1].Value;
        string poor = Regex.Match(shown, @"\[(\w+)\]\nNiveau 1\n0/2 cartes").Groups[1].Value;
        c.Send("click " + poor);
        c.Send("click Améliorer");
        // With no cards the upgrade is refused, while the hero with enough cards reaches level 2.
        Assert.True(c.WaitFor("Pas assez de cartes.", 10));
        c.Send("click Retour");
        c.Send("click " + rich);
        c.Send("click Améliorer");
        Assert.True(c.WaitFor("Niveau 2 atteint !", 10));
    }

    [Fact]
    public void SettingsFromTheLobbyChangeTheLanguageTheSoundTheCoachAndRefuseAWrongServer()
    {
        using var server = ServerProc.Start();
        using var c = Lobby(server, "p3");
        Welcome(c);
        c.Send("click Réglages");
        // Choosing English switches the labels at once, so every later button is named in English.
        c.Send("click English");
        Assert.True(c.WaitFor("[Sound: on]", 10));
        c.Send("click Low");
        c.Send("click Sound: on");
        c.Send("click +");
        c.Send("click Coach: on");
        string shown = c.Screen();
        Assert.Contains("[Sound: off]", shown);
        // The music level after one press of + is read from the listing together with the two
        // toggles.
        Assert.Contains("Music 60", shown);
        Assert.Contains("[Coach: off]", shown);
        // The typed address, port 1 on the loopback, must give "Server unreachable.". Escape then
        // leaves the settings for the lobby's [Ranked].
        c.Send("type 127.0.0.1:1/nowhere");
        c.Send("click Connect");
        Assert.True(c.WaitFor("Server unreachable.", 10));
        c.Send("key Escape");
        Assert.True(c.WaitFor("[Ranked]", 10));
    }

    [Fact]
    public void AnOutdatedClientIsStoppedByTheUpdatePanel()
    {
        using var server = ServerProc.Start("--min-client", "9.0");
        using var c = Lobby(server, "p4");
        // The panel shows the SHA-256 of "mibera 9.0\n" in lowercase hex. Convert.ToHexString
        // gives uppercase, hence ToLowerInvariant. The 9.0 is the --min-client value.
        string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("mibera 9.0\n"))).ToLowerInvariant();
        Assert.True(c.WaitFor("SHA-256 : " + sha, 10));
        // Queueing anyway: the server refuses (426) and the panel stays.
        c.Send("click Classée");
        // Leaves 1.5 s for the refused queue call to come back before the listing is read.
        Thread.Sleep(1500);
        string shown = c.Screen();
        Assert.Contains("Mise à jour requise", shown);
        Assert.DoesNotContain("Recherche de joueurs", shown);
    }

    [Fact]
    public async Task TheTourWritesItsListingsAndQuits()
    {
        using var server = ServerProc.Start("--unlock", "1");
        // The tour starts from a profile that already holds a chest won and unlocked.
        await WinAChest(server, "p5", unlock: true);
        string dir = Directory.CreateTempSubdirectory().FullName;
        using var c = ClientProc.Start(server.Url, "-profile", "p5", "-lang", "fr", "-tour", "-capture", dir);
        // The client quits on its own at the end of the tour. Its capture files are then read as
        // text listings.
        Assert.True(c.Exited(90));
        Assert.Contains("Réglages", File.ReadAllText(Path.Combine(dir, "tour_3_reglages.png")));
        Assert.True(File.Exists(Path.Combine(dir, "tour_4_coffre_13.png")));
        Assert.Contains("Niveau 2 atteint !", File.ReadAllText(Path.Combine(dir, "tour_8_apres_amelioration.png")));
    }
}
