/*
 * LabTests runs the lab scene inside the test process on Engine, stepping frames by hand and
 * acting through clicks and keys. BenchTests instead start the built client with -lab as its own
 * process. Each bench writes files into a fresh folder and exits, and only then are the files read
 * and checked.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mibera.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel. Engine, Time.timeScale, Quality and Loc
/// are static, so this test changes them without another test running at the same time.
/// </summary>
[Collection("Engine")]
public class LabTests
{
    [Fact]
    public void TheDemoFightPlaysToItsBannerAndTheLabsButtonsAndKeysAct()
    {
        var log = new StringWriter();
        // Error output is captured for the whole process, so the last assert can find any
        // exception text written during the run.
        Console.SetError(log);
        Engine.ResourcesRoot = Path.Combine(Built.Repo, "001_Mibera", "Resources");
        // A new temporary data folder each run means the scene starts without earlier saved data.
        Engine.DataFolder = Directory.CreateTempSubdirectory().FullName;
        Engine.Start(() => new GameObject("Lab", typeof(LabScene)));
        bool Shows(string text) => Engine.Screen().Contains(text);
        // Runs up to 100 rounds of 30 frames at 1/30 s, about 100 simulated seconds. The banner is
        // checked before each round, so it stops as soon as the victory shows.
        void Play() { for (int i = 0; i < 100 && !Shows(Loc.T("victory")); i++) for (int f = 0; f < 30; f++) Engine.Frame(1 / 30f); }

        Play();
        Assert.True(Shows(Loc.T("victory")));
        // Replay must clear the banner, and the second Play checks that the fight runs to its end
        // again.
        Assert.True(Engine.Click(Loc.T("replay")));
        Assert.False(Shows(Loc.T("victory")));
        Play();
        Assert.True(Shows(Loc.T("victory")));

        Assert.True(Engine.Click(Loc.T("slow")));
        Assert.Equal(0.25f, Time.timeScale);
        // A key acts only on the next frame, so Engine.Frame runs before the pause's 0 is read.
        Engine.Key(KeyCode.Space);
        Engine.Frame();
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Engine.Click(Loc.T("pause")));
        Assert.Equal(0.25f, Time.timeScale);

        // The camera button names the current view; clicking it while on board switches it to
        // hero.
        Assert.True(Engine.Click($"{Loc.T("camera")} : {Loc.T("cam_board")}"));
        Assert.True(Shows($"{Loc.T("camera")} : {Loc.T("cam_hero")}"));
        var before = Quality.Current;
        Engine.Key(KeyCode.Q);
        Engine.Frame();
        Assert.True(Shows($"{Loc.T("quality")} : {Loc.T(Quality.Key(Quality.Next(before)))}"));
        // Quality here, and the language at the end, are set back to what they were, so shared
        // static state is left as found.
        Quality.Apply(before);
        string lang = Loc.Code;
        Engine.Key(KeyCode.L);
        Engine.Frame();
        // L moves to the next entry in Loc.Codes and wraps around. With three codes and the
        // current one at index 2, (2 + 1) % 3 = 0 gives the first.
        Assert.Equal(Loc.Codes[(Array.IndexOf(Loc.Codes, lang) + 1) % Loc.Codes.Length], Loc.Code);
        Loc.Init(lang);
        Assert.DoesNotContain("Exception", log.ToString());
    }
}

// Each bench runs in the lab from its setting and ends the client once its output is written.
public class BenchTests
{
    /// <summary>
    /// A fresh temporary folder per bench, so each test reads only the files its own bench wrote.
    /// </summary>
    static string Dir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// -lab is put before the bench's own flags. The assert fails if the client has not exited
    /// within the given seconds, and the outputs are read only after it has.
    /// </summary>
    static void Bench(double seconds, params string[] flags)
    {
        using var server = ServerProc.Start();
        using var lab = ClientProc.Start(server.Url, new[] { "-lab" }.Concat(flags).ToArray());
        Assert.True(lab.Exited(seconds));
    }

    [Fact]
    public void TheLocomotionBenchWalksEachModelAskedForAndWritesItsMeasures()
    {
        string dir = Dir();
        Bench(60, "-locobench", dir, "-only", "brokk,grik", "-strip");
        // Skip(1) drops the header row. Column 0 names the model, in the order given to -only, and
        // column 5 must read "move" on every row.
        var rows = File.ReadAllLines(Path.Combine(dir, "locobench.csv")).Skip(1).Select(r => r.Split(',')).ToList();
        Assert.Equal(new[] { "brokk", "grik" }, rows.Select(r => r[0]));
        Assert.All(rows, r => Assert.Equal("move", r[5]));
        Assert.True(File.Exists(Path.Combine(dir, "pieds.csv")));
        Assert.True(File.Exists(Path.Combine(dir, "grik_00.png")));
    }

    [Fact]
    public void TheSkillsReviewShootsEachAbilityAskedFor()
    {
        string dir = Dir();
        Bench(60, "-skills", dir, "-only", "brokk,aube");
        // Four shots per model, numbered 0 to 3, and nothing else in the folder. The names are
        // sorted so the order of writing does not matter.
        Assert.Equal(new[] { "aube_0.png", "aube_1.png", "aube_2.png", "aube_3.png", "brokk_0.png", "brokk_1.png", "brokk_2.png", "brokk_3.png" },
            Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void TheAnimationQaWatchesRandomFightsAndReportsOverThem()
    {
        string dir = Dir();
        Bench(120, "-animqa", dir, "-battles", "2");
        var report = JObject.Parse(File.ReadAllText(Path.Combine(dir, "animqa.json")));
        // "combats" must equal the -battles count, and some time must have been spent moving.
        Assert.Equal(2, (int)report["combats"]);
        Assert.True((float)report["secondes_en_mouvement"] > 0f);
        Assert.True(new FileInfo(Path.Combine(dir, "animqa.csv")).Length > 0);
    }
}
