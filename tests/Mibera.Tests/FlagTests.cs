/*
 * Runs the built server and client as separate processes with run flags, then checks what the
 * client leaves behind: its screen and model listings, the files written under -capture, and the
 * sound file written under -recordaudio. Every wait polls with SpinWait.SpinUntil up to a timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mibera.Tests.Built;

namespace Mibera.Tests;

// GameApp's own run flags, each from the client command as a person would give it.
public class FlagTests
{
    [Fact]
    public void PodiumStandsTheBestThreeOverTheLobbyInTheLanguageAsked()
    {
        using var server = ServerProc.Start();
        using var c = ClientProc.Start(server.Url, "-lang", "fr", "-podium", "2");
        var fr = JObject.Parse(File.ReadAllText(Path.Combine(Repo, "001_Mibera", "Resources", "Lang", "fr.json")));
        string[] best = { "brokk", "elinor", "braisou_base" };
        // The object listing gives one model per line with its name first. The first words must
        // equal these three names, in this order, within 30 s of polling.
        Assert.True(SpinWait.SpinUntil(() => c.Screen("objects").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).SequenceEqual(best), 30000));
        // The French text for lobby.training, read from fr.json above, shows that the client took
        // -lang fr.
        Assert.Contains((string)fr["lobby.training"], c.Screen());
    }

    [Fact]
    public void CaptureWritesAListingEveryPeriodAndTheTourItsNamedShots()
    {
        using var server = ServerProc.Start();
        string dir = Directory.CreateTempSubdirectory().FullName;
        // A locale that writes decimals with a comma still reads "0.5" as half a second.
        using var c = ClientProc.StartUnder("fr_FR.UTF-8", server.Url, "-lang", "en", "-tour", "-capture", dir, "-every", "0.5");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "jeu_000.png")), 60000));
        // Shots are numbered from 000, so 004 is the fifth. At 0.5 s apart it comes about 2 s
        // after the first, inside the 6 s allowed.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "jeu_004.png")), 6000));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "tour_5_apres.png")), 60000));
        Assert.Contains("tour_2_collection.png", Directory.GetFiles(dir).Select(Path.GetFileName));
        // The capture is read as text, so each named shot holds the screen listing. With -lang en
        // it carries the English training label.
        Assert.Contains(T("lobby.training"), File.ReadAllText(Path.Combine(dir, "tour_1_accueil.png")));
    }

    [Fact]
    public void RecordAudioWritesAWaveOfTheLengthAsked()
    {
        using var server = ServerProc.Start();
        string wav = Path.Combine(Directory.CreateTempSubdirectory().FullName, "son.wav");
        // Read once the client has quit: the file is then whole.
        using (ClientProc.Start(server.Url, "-recordaudio", wav, "-recordseconds", "1.5"))
            Assert.True(SpinWait.SpinUntil(() => File.Exists(wav), 30000));
        byte[] b = File.ReadAllBytes(wav);
        Assert.Equal("RIFFWAVE", Encoding.ASCII.GetString(b, 0, 4) + Encoding.ASCII.GetString(b, 8, 4));
        // This reads the canonical 44-byte WAVE header: data size at offset 40, channels at 22 and
        // sample rate at 24, with 2.0 bytes per sample. For example, 288000 / (2 × 2 × 48000) =
        // 1.5 s.
        double seconds = BitConverter.ToInt32(b, 40) / (2.0 * BitConverter.ToInt16(b, 22) * BitConverter.ToInt32(b, 24));
        Assert.InRange(seconds, 1.5, 1.6);
    }
}
