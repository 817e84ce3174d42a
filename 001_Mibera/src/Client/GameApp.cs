/*
 * Boots the whole client from command-line flags and keeps it running. Start sets the static
 * instance, language, server, quality, audio, stage and board, then builds one overlay canvas and
 * creates every screen under it. It then waits for the warmup and the account boot, and shows the
 * lobby. ShowLobby, StartSearch and JoinMatch switch screens by hiding the others before starting
 * one. Arg and Has read raw arguments that turn on demo modes: a screenshot tour that quits,
 * periodic captures, auto-queueing and audio recording. Toast fades a message on unscaled time,
 * and Guide walks a tutorial match through ordered steps keyed on round and match state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Mibera.Client {
  /// <summary>The whole game in one controller: the 3D board always there in the background, screens
  /// (lobby, search, match) floating above it. Nothing is pre-placed in the scene-the scene itself is
  /// generated.</summary>
  public sealed class GameApp : MonoBehaviour {
    /// <summary>
    /// Set only in Start after the -lab check, so it stays null when the lab scene is loaded
    /// instead.
    /// </summary>
    public static GameApp I { get; private set; }
    public CameraRig Rig { get; private set; }
    public Canvas Canvas { get; private set; }
    public Hud Hud { get; private set; }
    public Toast Toast { get; private set; }
    public Updater Updater { get; private set; }
    public AccountScreen Account { get; private set; }
    public TutorialScreen Tutorial { get; private set; }
    public bool Autoplay { get; private set; }

    LobbyScreen _lobby;
    SearchScreen _search;
    MatchScreen _match;

    IEnumerator Start() {
      // -lab switches to scene index 1 and stops here before any object is created.
      if (Has("-lab")) { SceneManager.LoadScene(1); yield break; }
      I = this;
      Loc.Init(Arg("-lang"));
      Accessibility.Detect();
      // The server comes from the -server flag first, then the saved "mibera.server" preference,
      // then Api.DefaultServer.
      Api.Server = Arg("-server") ?? PlayerPrefs.GetString("mibera.server", Api.DefaultServer);

      Autoplay = Has("-autoplay") || Has("-tour");
      Rig = CameraRig.Create(transform);
      string q = Arg("-quality");
      // "low" gives Low and "medium" gives Medium. With no -quality flag the tier is detected. Any
      // other value, such as "high" or a misspelling, gives High.
      Quality.Apply(q == "low" ? Quality.Tier.Low : q == "medium" ? Quality.Tier.Medium : q == null ? Quality.Detect() : Quality.Tier.High);
      SettingsScreen.ApplySaved();
      Sfx.Init(transform);
      Music.Init(this);
      Stage.Light(transform);
      Stage.PostFx(transform);
      Board.Create(transform);
      Fx.Create(transform);
      // The canvas must exist before the Hud, Toast and screens, which are all parented to it. The
      // Hud also needs Rig.Cam, so the rig is created first.
      Canvas = CreateCanvas();
      Hud = global::Mibera.Hud.Create(Canvas, Rig.Cam);

      Toast = global::Mibera.Client.Toast.Create(Canvas.transform);

      _lobby = LobbyScreen.Create(Canvas.transform, this);
      _search = SearchScreen.Create(Canvas.transform, this);
      _match = MatchScreen.Create(Canvas.transform, this);
      Tutorial = TutorialScreen.Create(Canvas.transform);
      Updater = global::Mibera.Client.Updater.Create(Canvas.transform, this);
      Account = AccountScreen.Create(Canvas.transform, this);

      // Preload everything once, under a splash, so no screen paints for the first time mid-animation.
      yield return Stage.Warmup(Canvas, Rig.transform);

      // A coroutine cannot await, so the task is polled once per frame. A faulted task also counts
      // as completed, so the lobby still appears.
      Task boot = AccountScreen.Boot();
      while (!boot.IsCompleted) yield return null;

      ShowLobby();

      // -recordaudio: mic the room and keep that file next to the screenshots, so a review holds the
      // sound of the screen as well as what was on it.
      string rec = Arg("-recordaudio");
      // The duration is parsed with the invariant culture, so "12.5" reads the same under any
      // locale. A missing or unparsable value gives 60 seconds.
      if (rec != null) AudioRecorder.Attach(rec, float.TryParse(Arg("-recordseconds"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out float rs) ? rs : 60f);

      if (Has("-tour")) StartCoroutine(Tour());
      if (int.TryParse(Arg("-podium"), out int p)) DemoPodium(p);
      // -capture both starts the periodic shots, every -every seconds or 4 by default, and enables
      // Snap.
      if (Arg("-capture") is string dir) StartCoroutine(Shots(dir, float.TryParse(Arg("-every"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out float ev) ? ev : 4f));
    }

    /// <summary>Proof for the end screen: the finish floats over the 3D board.</summary>
    void DemoPodium(int place) {
      Image frame = Ui.Rect(Canvas.transform, "EssaiPodium", new Color(0, 0, 0, .5f));
      Ui.Fill(frame.rectTransform, 0f);
      Image box = Ui.Panel(frame.transform, "Boite", Ui.Plum, true);
      Ui.At(box.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 40), new Vector2(780, 820));
      RectTransform area = Ui.Node(box.transform, "Podium");
      Ui.At(area, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -112), new Vector2(740, 250));
      // Forces a layout pass so the podium area has its final size before Podium.Show fills it.
      Canvas.ForceUpdateCanvases();
      var team = new List<UnitDto> {
        new UnitDto { id = 1, creature = "brokk", stars = 3 },
        new UnitDto { id = 2, creature = "elinor", stars = 2 },
        new UnitDto { id = 3, creature = "braisou", branch = "A", stars = 2 },
      };
      Podium.Show(area, team, place);
    }

    public void ShowLobby() {
      _search.Hide();
      _match.Hide();
      _lobby.Show();
      Music.Play(Track.Lobby);
      // -autoplay alone queues automatically. With -tour, the Tour coroutine drives everything
      // instead.
      if (Autoplay && !Has("-tour")) StartCoroutine(AutoQueue());
      // The rules tutorial opens at page 0 only once it has not been seen, and never during
      // autoplay.
      if (!TutorialScreen.Seen && !Autoplay) Tutorial.Show(0);
      Updater.Check();
      Account.ShowPendingConflict();
      if (Has("-accountscreen")) Account.Show();
    }

    public void StartSearch(bool ranked) => StartSearch(ranked ? "ranked" : "training");

    public void StartSearch(string mode) {
      _lobby.Hide();
      _search.Begin(mode);
    }

    /// <summary>
    /// Called with a token from the search. Both the lobby and the search screen are hidden before
    /// the match begins.
    /// </summary>
    public void JoinMatch(string token) {
      _lobby.Hide();
      _search.Hide();
      _match.Begin(token);
    }

    /// <summary>
    /// Fixed waits let each screen settle before its snapshot. Snap writes nothing unless -capture
    /// was given, and the tour always ends by quitting the application.
    /// </summary>
    IEnumerator Tour() {
      yield return new WaitForSeconds(2.5f);
      Snap("tour_1_accueil");
      _lobby.ShowCollection();
      yield return new WaitForSeconds(1.5f);
      Snap("tour_2_collection");
      yield return new WaitForSeconds(0.3f);
      FindAnyObjectByType<CollectionScreen>().Hide();
      _lobby.ShowSettings();
      yield return new WaitForSeconds(0.8f);
      Snap("tour_3_reglages");
      yield return new WaitForSeconds(0.3f);
      FindAnyObjectByType<SettingsScreen>().Hide();

      // Snapshots tutorial pages 0, 3, 6 and 10. For example, page 3 is saved as
      // tour_3b_regles_03.
      foreach (int p in new[] { 0, 3, 6, 10 }) {
        Tutorial.Show(p);
        yield return new WaitForSeconds(.7f);
        Snap($"tour_3b_regles_{p:00}");
        yield return null;
      }
      Tutorial.Close();

      yield return new WaitForSeconds(0.5f);
      // When a ready item opens, 14 shots are taken 0.55 s apart, about 7.7 s in all. The tour
      // then waits until the lobby is no longer busy.
      if (_lobby.OpenFirstReady()) {
        // The whole opening, each step shown when it settles
        for (int s = 0; s < 14; s++) {
          yield return new WaitForSeconds(0.55f);
          Snap($"tour_4_coffre_{s:00}");
        }
        while (_lobby.Busy) yield return null;
      }
      _lobby.ShowCollection();
      yield return new WaitForSeconds(1.5f);
      Snap("tour_6_collection_apres_coffre");
      var coll = FindAnyObjectByType<CollectionScreen>();
      // The upgrade shots are taken only when something can be upgraded; otherwise the tour goes
      // straight to closing the collection.
      if (coll.OpenFirstUpgradable()) {
        yield return new WaitForSeconds(0.6f);
        Snap("tour_7_fiche_heros");
        coll.PressUpgrade();
        yield return new WaitForSeconds(1.5f);
        Snap("tour_8_apres_amelioration");
      }
      coll.Hide();
      yield return new WaitForSeconds(1f);
      Snap("tour_5_apres");
      yield return new WaitForSeconds(0.5f);
      Application.Quit();
    }

    IEnumerator AutoQueue() {
      yield return new WaitForSeconds(1.5f);
      // Lobby visibility is rechecked after the delay, so nothing is queued if the lobby was left
      // meanwhile. -ranked takes precedence over -tutorial, and training is the default.
      if (_lobby.Visible) StartSearch(Has("-ranked") ? "ranked" : Has("-tutorial") ? "tutorial" : "training");
    }

    // ---------------------------------------------------------------------------------------------
    Canvas CreateCanvas() {
      var go = new GameObject("Interface");
      go.transform.SetParent(transform, false);
      var canvas = go.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      // Sorting order 10 draws this canvas above overlay canvases with a lower order.
      canvas.sortingOrder = 10;
      var scaler = go.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920, 1080);
      scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
      // Blends width and height scaling against 1920x1080. At 3840x1080 the width factor is 2 and
      // the height factor is 1, giving a scale of 2^0.5 ≈ 1.41.
      scaler.matchWidthOrHeight = 0.5f;
      go.AddComponent<GraphicRaycaster>();

      // The scene has no pre-placed objects, so the EventSystem is made here; without one the UI
      // receives no input.
      var es = new GameObject("EventSystem");
      es.transform.SetParent(transform, false);
      es.AddComponent<UnityEngine.EventSystems.EventSystem>();
      es.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
      return canvas;
    }

    /// <summary>
    /// Runs until the object is destroyed. The realtime wait ignores timeScale, and the
    /// end-of-frame wait captures a fully rendered frame. Files are numbered jeu_000.png,
    /// jeu_001.png and so on.
    /// </summary>
    IEnumerator Shots(string dir, float every) {
      Directory.CreateDirectory(dir);
      int n = 0;
      while (true) {
        yield return new WaitForSecondsRealtime(every);
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, $"jeu_{n++:000}.png"));
      }
    }

    public void Snap(string name) {
      if (Arg("-capture") is string dir)
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
    }

    public static string Arg(string name) {
      string[] a = Environment.GetCommandLineArgs();
      // Returns the token after the first exact, case-sensitive match. A flag given as the last
      // argument has no value and yields null.
      for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
      return null;
    }

    /// <summary>
    /// Matches the name anywhere on the command line, including where it appears as another flag's
    /// value.
    /// </summary>
    public static bool Has(string name) => Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0;
  }

  /// <summary>A toast above the buttons, handed an exact height (a Text laying itself out asks for
  /// a width of the whole screen and pulls its button with it).</summary>
  public sealed class Toast : MonoBehaviour {
    Text _text;
    CanvasGroup _group;
    /// <summary>
    /// Unscaled time until which the toast should be fully visible.
    /// </summary>
    float _until;

    public static Toast Create(Transform parent) {
      Image img = Ui.Panel(parent, "Message", new Color(.08f, .05f, .12f, .92f), true);
      Ui.At(img.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0, 250), new Vector2(760, 64));
      var toast = img.gameObject.AddComponent<Toast>();
      toast._text = Ui.Label(img.transform, "", 26, Ui.Cream, TextAnchor.MiddleCenter, true);
      Ui.Fill(toast._text.rectTransform, 10f);
      Ui.Fit(toast._text, 14);
      toast._group = img.gameObject.AddComponent<CanvasGroup>();
      toast._group.alpha = 0;
      // The toast never intercepts clicks, even while it is showing.
      toast._group.blocksRaycasts = false;
      return toast;
    }

    public void Show(string text, float seconds = 2.6f) {
      Ui.Apply(_text);
      _text.text = text;
      // A repeated call replaces the text and restarts the deadline from now.
      _until = Time.unscaledTime + seconds;
      // Moving to the last sibling draws it above screens created after the toast.
      transform.SetAsLastSibling();
    }

    void Update() {
      float a = Time.unscaledTime < _until ? 1f : 0f;
      // Alpha moves 6 units per second toward 1 before the deadline and toward 0 after it, so a
      // full fade takes about 0.17 s.
      _group.alpha = Mathf.MoveTowards(_group.alpha, a, Time.unscaledDeltaTime * 6f);
    }
  }

  /// <summary>What to do first: a glowing prompt that follows the round. Nothing in the way of the
  /// button.</summary>
  public sealed class Guide : MonoBehaviour {
    /// <summary>
    /// Round is the round a step belongs to. Glow returns the spot to highlight, or no highlight
    /// when it is null. Done tells when the player has finished the step; without Done, a Next
    /// button advances instead.
    /// </summary>
    sealed class Step { public string Id; public int Round; public Func<RectTransform> Glow; public Func<StateDto, bool> Done; }

    RectTransform _root;
    GameObject _bubble;
    Image _glow;
    string _shown;
    int _step;
    List<Step> _steps;

    // The spots the guide points at, and the state the steps wait for. The game fills them as the
    // board is built.
    public bool Bought;
    /// <summary>
    /// The game assigns these. A null spot simply shows no glow.
    /// </summary>
    public RectTransform Shop, ShopFirstCard, Ready, Xp, Reroll, Synergies, Board;

    public static Guide Create(RectTransform root) {
      var g = root.gameObject.AddComponent<Guide>();
      g._root = root;
      g._steps = new List<Step> {
        new Step { Id = "welcome", Round = 1 },
        new Step { Id = "buy", Round = 1, Glow = () => g.Shop, Done = _ => g.Bought },
        new Step { Id = "roles", Round = 1, Glow = () => g.ShopFirstCard },
        new Step { Id = "place", Round = 1, Glow = () => g.Board, Done = s => s.me.board.Count > 0 },
        new Step { Id = "ready", Round = 1, Glow = () => g.Ready, Done = s => s.round > 1 },
        new Step { Id = "hp", Round = 2 },
        new Step { Id = "stars", Round = 2 },
        new Step { Id = "level", Round = 2, Glow = () => g.Xp },
        new Step { Id = "reroll", Round = 3, Glow = () => g.Reroll },
        new Step { Id = "synergy", Round = 3, Glow = () => g.Synergies },
        new Step { Id = "gold", Round = 4 },
        new Step { Id = "done", Round = 4 }
      };
      return g;
    }

    /// <summary>
    /// Hides first, so the old bubble and glow are destroyed before the index and Bought flag
    /// reset.
    /// </summary>
    public void Restart() {
      Hide();
      _step = 0;
      Bought = false;
    }

    public void Tick(StateDto s, bool modalOpen) {
      // Only the bubble is hidden; the step index is kept, so the guide resumes where it was.
      if (s == null || !s.tutorial || modalOpen) { Hide(); return; }
      // Skips a step once its predicate holds or the round is more than one past its own. At round
      // 3 the round-2 "hp" step can still show, but at round 4 it is skipped.
      while (_step < _steps.Count && (s.round > _steps[_step].Round + 1 || _steps[_step].Done?.Invoke(s) == true))
        _step++;
      // Hides when every step is done, or when the next step belongs to a later round and must
      // wait.
      if (_step >= _steps.Count || s.round < _steps[_step].Round) { Hide(); return; }
      Step step = _steps[_step];
      // Rebuilding the same bubble on every tick would replay the sound and restart the pulse.
      if (_shown == step.Id && _bubble != null) return;
      Hide();
      Show(step);
    }

    public void Hide() {
      if (_bubble != null) Destroy(_bubble);
      if (_glow != null) Destroy(_glow.gameObject);
      _bubble = null;
      _glow = null;
      _shown = null;
    }

    /// <summary>
    /// Advances manually; the next Tick shows the following step.
    /// </summary>
    void Next() {
      _step++;
      Hide();
    }

    void Show(Step step) {
      _shown = step.Id;
      Image panel = Ui.Panel(_root, "Guide", new Color(.12f, .20f, .42f, .97f), true);
      _bubble = panel.gameObject;
      Ui.At(panel.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -150), new Vector2(860, 190));
      Ui.At(Ui.Icon(panel.transform, "star", 38).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -14), new Vector2(38, 38));
      Ui.At(Ui.Label(panel.transform, Loc.T("ui.tutorial") + "  ·  " + (_step + 1) + "/" + _steps.Count,
        26, Ui.Gold, TextAnchor.MiddleLeft, true).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(66, -12), new Vector2(560, 42));
      Text text = Ui.Label(panel.transform, Loc.T("guide." + step.Id, Params()),
        22, Ui.Cream, TextAnchor.UpperLeft, true);
      // Text is narrower, 640 instead of 820, when a Next button takes the lower-right corner.
      Ui.At(text.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -60), new Vector2(step.Done == null ? 640 : 820, 120));
      Ui.Fit(text, 12);
      if (step.Done == null)
        Ui.At(Ui.Button(panel.transform, Loc.T("guide.next"), Look.Yellow, Next).Rect, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-18, 18), new Vector2(170, 60));
      panel.raycastTarget = false;
      panel.transform.SetAsLastSibling();
      Sfx.Play(Snd.CardReveal, .5f);

      RectTransform spot = step.Glow?.Invoke();
      if (spot != null) {
        _glow = Ui.Rect(spot, "Lueur", Ui.Gold, Ui.Frame());
        _glow.type = Image.Type.Sliced;
        _glow.raycastTarget = false;
        Ui.Fill(_glow.rectTransform, -8f);
        StartCoroutine(Pulse(_glow));
      }
    }

    /// <summary>
    /// Alternating placeholder names and localized words used to fill the guide texts.
    /// </summary>
    static object[] Params() => new object[] {
      "ready", Loc.T("ui.ready"), "xp", Loc.T("ui.xpShort"), "reroll", Loc.T("ui.rerollShort"),
      "tank", Loc.T("pos.tank"), "front", Loc.T("pos.front"), "back", Loc.T("pos.back"), "flank", Loc.T("pos.flank")
    };

    static IEnumerator Pulse(Image img) {
      while (img != null) {
        // Alpha swings between 0.10 and 1.00 with a period of about 1.05 s. The loop ends once the
        // image is destroyed, because Unity's null check then holds.
        float k = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 6f);
        img.color = new Color(1f, .85f, .30f, k);
        yield return null;
      }
    }
  }
}
