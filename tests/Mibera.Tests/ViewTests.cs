/*
 * Checks the client's battle and board views by driving the engine in-process through the static
 * Engine API. The constructor captures the error stream and points resources and save data at
 * fixed folders before each test. Each test builds its scene inside Engine.Start, then steps
 * Engine.Frame and reads back transforms, HUD children and Time.timeScale. Most tests also assert
 * that no frame logged an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evolve.Sim;
using Mibera.Client;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mibera.Tests;

// The engine stand-in is one static world: every test driving it in-process joins this collection.
[Collection("Engine")]
public class ViewTests
{
    /// <summary>
    /// Collects everything written to the error stream, so a test can fail on a logged "Exception"
    /// that never reached xUnit.
    /// </summary>
    readonly StringWriter _log = new();

    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own log, the real resources
    /// root and an empty temporary data folder.
    /// </summary>
    public ViewTests()
    {
        // The frame loop logs what a behaviour throws instead of throwing it.
        Console.SetError(_log);
        Engine.ResourcesRoot = Path.Combine(Built.Repo, "001_Mibera", "Resources");
        Engine.DataFolder = Directory.CreateTempSubdirectory().FullName;
    }

    /// <summary>
    /// Builds a camera tagged MainCamera at (0, 11, -10), pitched 48° down, plus an empty Canvas
    /// for a HUD.
    /// </summary>
    static (Canvas, Camera) Screen()
    {
        var cam = new GameObject("Camera").AddComponent<Camera>();
        cam.transform.SetPositionAndRotation(new Vector3(0f, 11f, -10f), Quaternion.Euler(48f, 0f, 0f));
        cam.gameObject.tag = "MainCamera";
        return (new GameObject("Canvas").AddComponent<Canvas>(), cam);
    }

    /// <summary>
    /// Searches direct children only and returns null when no child has that name, so nested
    /// lookups chain calls.
    /// </summary>
    static Transform Child(Transform t, string name) =>
        Enumerable.Range(0, t.childCount).Select(t.GetChild).FirstOrDefault(c => c.name == name);

    static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-4f;

    [Fact]
    public void AReplayPlayedToItsEndLeavesTheDeadDeadAndTheBarsOnTheirHp()
    {
        BattleDirector director = null;
        Hud hud = null;
        string outcome = null;
        Engine.Start(() =>
        {
            var (canvas, cam) = Screen();
            Fx.Create(cam.transform);
            hud = Hud.Create(canvas, cam);
            director = new GameObject("Combat").AddComponent<BattleDirector>();
            director.Hud = hud;
            director.OnEnd = o => outcome = o;
        });
        // rosa shoots projectiles; braisou is a monster, drawn from its _base model.
        string[] a = { "brokk", "rosa", "braisou" }, b = { "grik", "krug", "zula" };
        var spawns = new List<CombatSpawn>();
        for (int k = 0; k < 3; k++)
        {
            // Team 0 gets ids 1 to 3 and team 1 gets ids 11 to 13, in columns 2 to 4 of each side,
            // so no two views share an Id.
            spawns.Add(new CombatSpawn { Team = 0, Unit = new Unit { Id = 1 + k, CreatureId = a[k] }, Cell = Match.GlobalCell(0, 2 + k) });
            spawns.Add(new CombatSpawn { Team = 1, Unit = new Unit { Id = 11 + k, CreatureId = b[k] }, Cell = Match.GlobalCell(1, 2 + k) });
        }
        var result = CombatSim.Run(spawns, 7, true);
        director.Load(result.Replay, result.Winner, 0, true);
        // Capped at 20000 frames of 1/30 s, about 667 seconds, so a replay that never ends fails
        // at the NotNull check rather than hanging.
        for (int i = 0; i < 20000 && outcome == null; i++) Engine.Frame(1 / 30f);
        // Sixty more frames, two seconds, let the views run on after the end before they are
        // checked.
        for (int i = 0; i < 60; i++) Engine.Frame(1 / 30f);

        Assert.NotNull(outcome);
        var last = result.Replay.Frames[^1];
        var views = director.Units.ToDictionary(v => v.Id);
        Assert.Equal(6, views.Count);
        Assert.Contains(views.Values, v => !v.Alive);
        for (int s = 0; s < result.Replay.Units.Count; s++)
        {
            var v = views[result.Replay.Units[s].Id];
            // Each frame is one leading value followed by Stride values per unit. With the
            // five-value layout of the next test, unit 1 starts at index 6 and holds its cell,
            // then its HP.
            int o = 1 + s * Replay.Stride;
            // A dead unit's cell is stored as -1, as in the second frame of the next test.
            Assert.Equal(last[o] >= 0, v.Alive);
            Assert.Equal(last[o + 1], v.Hp);
            var bar = Child(hud.transform, "Barre " + v.HeroId + "#" + v.Id);
            Assert.Equal(v.Alive, bar.gameObject.activeSelf);
            if (!v.Alive) continue;
            var fill = (RectTransform)Child(Child(bar, "PV"), "Remplissage");
            // The fill covers HP over the larger of max HP and HP plus shield. For example, 300
            // HP, 500 max and a 300 shield give 300 / 600 = 0.5.
            Assert.Equal((float)v.Hp / Math.Max(v.MaxHp, v.Hp + v.Shield), fill.anchorMax.x, 3);
        }
        Assert.DoesNotContain("Exception", _log.ToString());
    }

    [Fact]
    public void TheLastOfBothSidesDyingOnOneTickSlowsTheFightOnceAndGivesItsSpeedBack()
    {
        BattleDirector director = null;
        Engine.Start(() =>
        {
            var (canvas, cam) = Screen();
            director = new GameObject("Combat").AddComponent<BattleDirector>();
            director.Hud = Hud.Create(canvas, cam);
        });
        // Time.timeScale is static and shared across tests, so it is reset before the slowest
        // value is tracked.
        Time.timeScale = 1f;
        var replay = new Replay();
        replay.Units.Add(new ReplayUnit { Id = 1, Team = 0, CreatureId = "brokk", Stars = 1, MaxHp = 500 });
        replay.Units.Add(new ReplayUnit { Id = 2, Team = 1, CreatureId = "grik", Stars = 1, MaxHp = 500 });
        // Frame 0: value 0, then cell, HP, two zeros and a 1 for each unit.
        replay.Frames.Add(new[] { 0, Hex.Index(3, 4), 500, 0, 0, 1, Hex.Index(3, 3), 500, 0, 0, 1 });
        // In frame 2 both units sit at cell -1 with 0 HP.
        replay.Frames.Add(new[] { 2, -1, 0, 0, 0, 0, -1, 0, 0, 0, 0 });
        // Both deaths fall on tick 1, each unit killed by the other, so the last unit of each side
        // dies on the same tick.
        replay.Events.Add(new CombatEvent { Tick = 1, Type = CombatEventType.Death, Src = 2, Dst = 1 });
        replay.Events.Add(new CombatEvent { Tick = 1, Type = CombatEventType.Death, Src = 1, Dst = 2 });
        director.Load(replay, -1, 0, false);
        float slowest = 1f;
        for (int i = 0; i < 90; i++)
        {
            Engine.Frame(1 / 30f);
            slowest = Math.Min(slowest, Time.timeScale);
        }
        // The lowest scale over 90 frames must be 0.35, and by the last frame it must be back at
        // 1.
        Assert.Equal(0.35f, slowest, 3);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void TheMatchFramingPutsTheNearAndFarGroundLinesAtTheirScreenHeights()
    {
        CameraRig rig = null;
        Engine.Start(() => rig = CameraRig.Create(new GameObject("Jeu").transform));
        rig.CurrentMode = CameraRig.Mode.Match;
        rig.Snap();
        // Screen y is divided by the screen height, so it compares as a fraction against
        // MatchNearY and MatchFarY.
        float near = rig.Cam.WorldToScreenPoint(new Vector3(0f, 0f, rig.MatchNear)).y / UnityEngine.Screen.height;
        float far = rig.Cam.WorldToScreenPoint(new Vector3(0f, 0f, rig.MatchFar)).y / UnityEngine.Screen.height;
        Assert.Equal(rig.MatchNearY, near, 0.005f);
        Assert.Equal(rig.MatchFarY, far, 0.005f);
    }

    [Fact]
    public void ATableLocaleFileLoadsHoweverLaidOutAndChineseBreaksAtTheSpaceThatOverflows()
    {
        // A copy of the resources (the stand-in keeps what it loads, missing files too) with a
        // pretty-printed table file, Windows line endings.
        string root = Directory.CreateTempSubdirectory().FullName;
        foreach (string f in Directory.GetFiles(Engine.ResourcesRoot, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(root, Path.GetRelativePath(Engine.ResourcesRoot, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        // Replaces the copied German file with an indented, CRLF version holding a single entry.
        File.WriteAllText(Path.Combine(root, "Locales", "de.json"), "{\r\n  \"entries\": [\r\n    { \"k\": \"title\", \"v\": \"Labor\" }\r\n  ]\r\n}\r\n");
        // Not restored in finally: the constructor sets the real root again for the next test.
        Engine.ResourcesRoot = root;
        UnityEngine.UI.Text label = null;
        try
        {
            // Called outside Engine.Start, so loading does not depend on a running frame loop.
            Loc.Init("de");
            Assert.Equal("Labor", Loc.T("title"));

            Engine.Start(() =>
            {
                Loc.Init("zh");
                var (canvas, _) = Screen();
                label = Ui.Label(Ui.Node(canvas.transform, "Cadre"), "aaaa bbbb cccc", 20, Color.white);
                // The stand-in font reports no glyph, so a Latin letter is taken as 11 wide.
                label.font = new Font();
                Ui.At(label.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(105, 100));
            });
            Engine.Frame();
            // At 11 per letter, the 12 letters alone need 132, more than the 105 width, while
            // "aaaa bbbb" needs 88 plus one space. The line therefore breaks at the space before
            // "cccc".
            Assert.Equal("aaaa bbbb\ncccc", label.text);
        }
        finally { Loc.Init("en"); }
    }

    [Fact]
    public void AProjectileFollowsItsMovingTargetAndEnds()
    {
        Transform target = null;
        Engine.Start(() =>
        {
            Fx.Create(new GameObject("Jeu").transform);
            target = new GameObject("Cible").transform;
        });
        target.position = new Vector3(3f, 0f, 0f);
        // Only this projectile is tracked. The second shot, with no target, is fired after
        // Single() has run.
        Fx.Shoot(Vector3.zero, target, 0.5f, Color.white, 0.9f, 0.3f);
        var shot = Engine.Carrying(typeof(Projectile)).Single().transform;
        Fx.Shoot(Vector3.zero, null, 0.2f, Color.white, 0f, 0.3f);
        int frames = 0;
        float top = 0f;
        // Moves the target each frame until the shot deactivates, with a cap of 100 frames.
        while (shot.gameObject.activeSelf && frames++ < 100)
        {
            target.position += new Vector3(0.1f, 0f, 0.05f);
            Engine.Frame(1 / 30f);
            top = Math.Max(top, shot.position.y);
        }
        // 15 to 17 frames of 1/30 s is about half a second, in line with the 0.5 passed to Shoot.
        Assert.InRange(frames, 15, 17);
        Assert.True(Near(target.position, shot.position));
        Assert.InRange(top, 0.8f, 0.91f);
        // The untargeted shot must also be gone by the time the tracked one ends.
        Assert.Empty(Engine.Carrying(typeof(Projectile)));
        Assert.DoesNotContain("Exception", _log.ToString());
    }

    [Fact]
    public void SyncSpawnsViewsAtTheirCellsAndRemovesSoldOnes()
    {
        MatchBoard board = null;
        Hud hud = null;
        Engine.Start(() =>
        {
            // Inactive, the app does not boot: only its Hud is needed by the board.
            var go = new GameObject("App");
            go.SetActive(false);
            var app = go.AddComponent<GameApp>();
            var (canvas, cam) = Screen();
            hud = Hud.Create(canvas, cam);
            // Sets Hud through reflection, because the inactive app's own startup does not run.
            typeof(GameApp).GetProperty(nameof(GameApp.Hud)).SetValue(app, hud);
            board = MatchBoard.Create(app);
        });
        var s = new StateDto { me = new MeDto() };
        s.me.board.Add(new BoardSlotDto { unit = new UnitDto { id = 1, creature = "brokk", stars = 1 }, col = 2, row = 1 });
        s.me.board.Add(new BoardSlotDto { unit = new UnitDto { id = 2, creature = "zipzip", stars = 2 }, col = 5, row = 3 });
        // The null fills bench slot 0, so rosa sits at slot 1 and is expected at BenchPos(1).
        s.me.bench.Add(null);
        s.me.bench.Add(new UnitDto { id = 3, creature = "rosa", stars = 1 });
        board.Sync(s);
        var views = board.GetComponentsInChildren<UnitView>(true).ToDictionary(v => v.Id);
        Assert.True(Near(MatchBoard.CellPos(2, 1), views[1].transform.position));
        Assert.True(Near(MatchBoard.CellPos(5, 3), views[2].transform.position));
        Assert.True(Near(MatchBoard.BenchPos(1), views[3].transform.position));

        // Removes the zipzip slot, id 2, leaving only brokk on the board.
        s.me.board.RemoveAt(1);
        board.Sync(s);
        // A frame is stepped before checking, so the removal has taken effect.
        Engine.Frame();
        // Unity's overloaded == treats a destroyed object as null, so this checks that the zipzip
        // view was destroyed.
        Assert.True(views[2] == null);
        Assert.False(views[1] == null);
        Assert.Null(Child(hud.transform, "Barre zipzip#2"));
        Assert.NotNull(Child(hud.transform, "Barre brokk#1"));
        Assert.DoesNotContain("Exception", _log.ToString());
    }
}
