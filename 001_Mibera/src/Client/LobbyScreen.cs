/*
 * Builds the home screen from three server reads: the profile, the season and the collection. Show
 * clears any dialog, renders with whatever data is held and starts Load, which fetches all three
 * and renders again. Render rebuilds _main whole, while the dialogs (news, name, leaderboard) go
 * into _over through Box, which clears the previous dialog, so at most one is up. Chest slots are
 * unlocked through Unlock and count down in Update against _loadedAt. Open plays ChestShow while
 * Busy is set. The collection and settings screens are created once, on first use, and their
 * OnClosed hooks refresh or relabel the lobby.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client {
  /// <summary>The home screen, seen from above the altar: the profile and its league, the season's news, the
  /// leaderboard, the play buttons, the chest slots, and the ways to the collection, settings, rules and
  /// account. Every figure on it is the server's.</summary>
  public sealed class LobbyScreen : MonoBehaviour {
    GameApp _app;
    /// <summary>
    /// _main holds the screen Render rebuilds; _over holds the dialog above it, which Render never
    /// touches.
    /// </summary>
    RectTransform _main, _over;
    /// <summary>
    /// Created on the lobby's parent, so it sits beside the lobby root and not under it.
    /// </summary>
    ChestShow _show;
    SettingsScreen _settings;
    CollectionScreen _collection;
    ProfileDto _profile;
    SeasonDto _season;
    CollectionDto _coll;
    /// <summary>
    /// _loadedAt is the unscaled time _coll was last received, since each chest's remainingMs
    /// counts from then. _tick is the earliest time of the next countdown update.
    /// </summary>
    float _loadedAt, _tick;
    /// <summary>
    /// Labels of unlocking chests paired with their chest; Slot fills it during Render and Render
    /// empties it first.
    /// </summary>
    readonly List<(Text text, ChestDto chest)> _timers = new List<(Text, ChestDto)>();

    public bool Visible => gameObject.activeSelf;
    /// <summary>True while a chest opening plays.</summary>
    public bool Busy { get; private set; }

    public static LobbyScreen Create(Transform parent, GameApp app) {
      var root = Ui.Fill(Ui.Node(parent, "Accueil"));
      var lobby = root.gameObject.AddComponent<LobbyScreen>();
      lobby._app = app;
      // The screen is rebuilt whole on each change; the windows above it live apart so they survive that.
      lobby._main = Ui.Fill(Ui.Node(root, "Ecran"));
      lobby._over = Ui.Fill(Ui.Node(root, "Fenetre"));
      lobby._show = ChestShow.Create(parent, app);
      root.gameObject.SetActive(false);
      return lobby;
    }

    public void Show() {
      gameObject.SetActive(true);
      // Each screen sets the camera framing it needs; Hide puts it back to the board.
      _app.Rig.CurrentMode = CameraRig.Mode.Lobby;
      Ui.Clear(_over);
      // Render runs before Load so the screen appears at once, with placeholders where the profile
      // is not yet known.
      Render();
      Load();
    }

    public void Hide() {
      gameObject.SetActive(false);
      // The match starts from the board view.
      _app.Rig.CurrentMode = CameraRig.Mode.Board;
    }

    public void ShowCollection() {
      if (_collection == null) {
        // Parented beside the lobby, not under it.
        _collection = CollectionScreen.Create(transform.parent, _app);
        // An upgrade spends écus: the slots and the purse are read again.
        _collection.OnClosed = Refresh;
      }
      _collection.Show();
    }

    public void ShowSettings() {
      if (_settings == null) {
        _settings = SettingsScreen.Create(transform.parent, _app);
        // A language chosen there relabels the lobby as the settings close.
        _settings.OnClosed = () => { if (Visible) Render(); };
      }
      _settings.Show();
    }

    public bool OpenFirstReady() {
      var chest = _coll?.chests.FirstOrDefault(c => c.state == "ready");
      // False when no collection has arrived, no chest is ready, or an opening is already playing.
      if (chest == null || Busy) return false;
      StartCoroutine(Open(chest));
      return true;
    }

    async void Load() {
      try {
        // All three requests are started before any await, so they run at the same time.
        var profile = Api.Profile();
        var season = Api.Season();
        var coll = Api.Collection();
        // The fields are set in order; if a later request fails, the ones already set keep their
        // new values and the toast is the only sign.
        _profile = await profile;
        _season = await season;
        _coll = await coll;
      } catch (Exception) {
        _app.Toast.Show(Loc.T("ui.serverError"));
        return;
      }
      // A new collection restarts the countdown base that remainingMs is measured from.
      _loadedAt = Time.unscaledTime;
      if (!Visible) return;
      Render();
      // What the season brings is shown once: the ack tells the server it was seen. Autoplay leaves it
      // for the player, as it does the rules, since it would cover the screens being driven.
      if (_app.Autoplay) return;
      // && binds tighter than ||, so news shows when a season reward is pending, or when the
      // season has news and the profile's season is older. Otherwise an empty name opens the name
      // dialog. The news OK button opens the name dialog anyway.
      if (_profile.seasonReward != null || _season.HasNews && _profile.season < _season.number) News();
      else if (string.IsNullOrEmpty(_profile.name)) AskName();
    }

    /// <summary>
    /// A failed refresh is silent and keeps the old collection.
    /// </summary>
    async void Refresh() {
      try { _coll = await Api.Collection(); }
      catch (Exception) { return; }
      _loadedAt = Time.unscaledTime;
      if (Visible) Render();
    }

    // ---------------------------------------------------------------------------------------------
    void Render() {
      Ui.Clear(_main);
      _timers.Clear();
      var p = _profile;
      var card = Ui.Panel(_main, "Profil", Ui.Plum).rectTransform;
      Ui.At(card, new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, -40), new Vector2(580, 250));
      Label(card, p == null ? "…" : string.IsNullOrEmpty(p.name) ? Loc.T("lobby.noName") : p.name, 40, Ui.Gold, 24, -16, 530, 54);
      if (p != null) {
        Label(card, Loc.T("league." + p.league), 30, Ui.Cream, 24, -74, 530, 42);
        var fill = Ui.Bar(card, Ui.Gold, out var bar);
        Ui.At(bar, new Vector2(0, 1), new Vector2(0, 1), new Vector2(24, -126), new Vector2(530, 36));
        // The top league has no next floor: its bar stays full.
        bool top = p.nextFloor <= p.leagueFloor;
        Ui.SetBar(fill, top ? 1f : (float)(p.points - p.leagueFloor) / (p.nextFloor - p.leagueFloor));
        Ui.Fill(Ui.Label(bar, top ? Loc.T("lobby.pointsTop", "p", p.points) : Loc.T("lobby.points", "p", p.points, "next", p.nextFloor),
          20, Ui.Cream).rectTransform);
        Label(card, Loc.T("lobby.record", "w", p.wins, "l", p.losses), 24, Ui.Muted, 24, -172, 530, 34);
      }
      // The purse line appears only once the collection has arrived.
      if (_coll != null) Label(card, Loc.T("lobby.ecus", "n", _coll.ecus), 24, Ui.Gold, 24, -206, 530, 34);

      var menu = Ui.Node(_main, "Menu");
      Ui.At(menu, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-40, -40), new Vector2(1200, 72));
      Ui.Row(menu, 12, TextAnchor.MiddleRight);
      Menu(menu, "lobby.leaderboard", Look.Blue, ShowLeaderboard);
      Menu(menu, "lobby.collection", Look.Yellow, ShowCollection);
      Menu(menu, "ui.settings", Look.Plum, ShowSettings);
      Menu(menu, "lobby.rules", Look.Plum, () => _app.Tutorial.Show(0));
      Menu(menu, "account.title", Look.Plum, _app.Account.Show);

      var play = Ui.Node(_main, "Jouer");
      Ui.At(play, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 330), new Vector2(900, 110));
      Ui.Row(play, 30);
      Ui.Button(play, Loc.T("lobby.ranked"), Look.Red, () => _app.StartSearch(true), 40).Rect.sizeDelta = new Vector2(420, 110);
      Ui.Button(play, Loc.T("lobby.training"), Look.Green, () => _app.StartSearch(false), 36).Rect.sizeDelta = new Vector2(420, 110);

      // Chest slots need the collection; until it arrives the screen stops here.
      if (_coll == null) return;
      var slots = Ui.Node(_main, "Coffres");
      Ui.At(slots, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 40), new Vector2(1200, 210));
      Ui.Row(slots, 20);
      // The server's slot count is used when positive, else Collection.ChestSlots. Each index
      // takes the chest whose slot matches it, and an index with no chest draws an empty slot.
      for (int i = 0; i < (_coll.slots > 0 ? _coll.slots : Collection.ChestSlots); i++) Slot(slots, _coll.chests.FirstOrDefault(c => c.slot == i));
    }

    void Menu(RectTransform row, string key, Look look, Action act)
      => Ui.Button(row, Loc.T(key), look, act, 24).Rect.sizeDelta = new Vector2(220, 72);

    void Slot(RectTransform row, ChestDto c) {
      var box = Ui.Panel(row, "Coffre", c == null ? new Color(1, 1, 1, .06f) : Ui.PlumLight, c != null).rectTransform;
      box.sizeDelta = new Vector2(270, 210);
      if (c == null) {
        Ui.Fill(Ui.Label(box, Loc.T("lobby.emptySlot"), 22, Ui.Muted).rectTransform);
        return;
      }
      var img = Ui.Rect(box, "Image", Color.white, Ui.Sprite("Portraits/chests_" + c.kind));
      Ui.At(img.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(110, 90));
      img.preserveAspect = true;
      var name = Ui.Label(box, Loc.T("chest." + c.kind), 24, Ui.Cream);
      Ui.At(name.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -100), new Vector2(250, 34));
      if (c.state == "ready") {
        // Busy is checked at click time, so a second click during an opening does nothing.
        SlotButton(box, Loc.T("lobby.open"), Look.Green, () => { if (!Busy) StartCoroutine(Open(c)); });
      } else if (c.state == "unlocking") {
        var left = Ui.Label(box, Loc.T("lobby.unlocking", "t", Clock(c.remainingMs)), 22, Ui.Gold);
        Ui.At(left.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(250, 56));
        // Registered so Update can rewrite the label each second.
        _timers.Add((left, c));
      } else {
        var time = Ui.Label(box, Clock(c.durationMs), 20, Ui.Muted);
        Ui.At(time.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -130), new Vector2(250, 26));
        // A locked chest shows its full duration and offers to start unlocking.
        SlotButton(box, Loc.T("lobby.unlock"), Look.Blue, () => Unlock(c));
      }
    }

    static void SlotButton(RectTransform box, string label, Look look, Action act)
      => Ui.At(Ui.Button(box, label, look, act, 22).Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 12), new Vector2(230, 50));

    static string Clock(long ms) {
      // Negative values clamp to zero. Examples: 3,725,000 ms gives "1:02:05", 65,000 gives
      // "1:05", and -500 gives "0:00".
      var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
      return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    void Update() {
      // Unlocking chests count down once a second; one reaching zero is read again from the server.
      if (_timers.Count == 0 || Time.unscaledTime < _tick) return;
      _tick = Time.unscaledTime + 1f;
      // Example: a chest with remainingMs 90,000 read 30 seconds ago shows "1:00".
      long gone = (long)((Time.unscaledTime - _loadedAt) * 1000);
      foreach (var (text, chest) in _timers) {
        text.text = Loc.T("lobby.unlocking", "t", Clock(chest.remainingMs - gone));
        if (chest.remainingMs - gone <= 0) {
          // Clearing stops the countdown until the refreshed Render fills the list again. The
          // return is needed because the loop's list has just been emptied.
          _timers.Clear();
          Refresh();
          return;
        }
      }
    }

    async void Unlock(ChestDto c) {
      try {
        var r = await Api.UnlockChest(c.slot);
        // A refusal is shown, but a collection carried in the same answer is still applied.
        if (r.error != null) _app.Toast.Show(Loc.T("error." + r.error));
        if (r.collection != null) { _coll = r.collection; _loadedAt = Time.unscaledTime; }
      } catch (Exception) {
        _app.Toast.Show(Loc.T("ui.serverError"));
      }
      // The screen is redrawn even after a failure, which restores the slot's buttons.
      if (Visible) Render();
    }

    IEnumerator Open(ChestDto c) {
      Busy = true;
      // The request is polled every frame in the coroutine rather than awaited; a faulted task
      // counts as a server error.
      var task = Api.OpenChest(c.slot);
      while (!task.IsCompleted) yield return null;
      var r = task.IsFaulted ? null : task.Result;
      if (r == null || r.error != null) {
        _app.Toast.Show(Loc.T(r == null ? "ui.serverError" : "error." + r.error));
        Busy = false;
        yield break;
      }
      // The new collection if the answer carries one, else the one already held.
      var after = r.collection ?? _coll;
      var cards = r.cards.Select(k => {
        var h = after.heroes.FirstOrDefault(x => x.id == k.hero);
        // Cards only ever come from chests, so the count before is the count now less this one.
        return h == null ? new ChestShow.CardView { Hero = k.hero, Count = k.count, Cost = 1, After = k.count }
          : new ChestShow.CardView { Hero = k.hero, Count = k.count, Cost = h.cost, Before = h.cards - k.count, After = h.cards,
              Need = h.cardsNeeded, Upgradable = CollectionScreen.CanUpgrade(after, h) };
      }).ToList();
      // The lobby behind keeps the old collection until the show ends, so its figures do not
      // change under the animation.
      yield return _show.Play(c.kind, cards, r.ecus);
      _coll = after;
      _loadedAt = Time.unscaledTime;
      Busy = false;
      if (Visible) Render();
    }

    // ---------------------------------------------------------------------------------------------
    RectTransform Box(string title, float w, float h) {
      // Clearing the overlay first means a new dialog replaces the one that was up.
      Ui.Clear(_over);
      var veil = Ui.Rect(_over, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.72f));
      Ui.Fill(veil.rectTransform);
      veil.raycastTarget = true;
      var box = Ui.Panel(_over, "Boite", Ui.Plum).rectTransform;
      Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(w, h));
      Line(box, title, 40, Ui.Gold, -20, 56);
      return box;
    }

    static Text Line(RectTransform box, string text, int size, Color color, float y, float h, TextAnchor align = TextAnchor.MiddleCenter) {
      var t = Ui.Label(box, text, size, color, align);
      // Width is the box's width less 80, a 40-unit margin each side, so the box must be sized
      // before this is called.
      Ui.At(t.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, y), new Vector2(box.sizeDelta.x - 80, h));
      Ui.Fit(t, 11);
      return t;
    }

    static Text Label(RectTransform box, string text, int size, Color color, float x, float y, float w, float h) {
      var t = Ui.Label(box, text, size, color, TextAnchor.MiddleLeft);
      Ui.At(t.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, y), new Vector2(w, h));
      Ui.Fit(t, 11);
      return t;
    }

    static Ui.UiButton Button(RectTransform box, string label, Look look, float x, Action act) {
      var b = Ui.Button(box, label, look, act, 26);
      // Buttons sit on the box's bottom edge; offsets of ±170 set a pair of 300-wide buttons side
      // by side.
      Ui.At(b.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(x, 28), new Vector2(300, 72));
      return b;
    }

    void News() {
      var s = _season;
      var r = _profile.seasonReward;
      var box = Box(Loc.T("season.title", "n", s.number), 940, 700);
      var lines = new List<string>();
      if (r != null) {
        lines.Add(Loc.T("season.end", "n", r.number, "best", Loc.T("league." + r.best)));
        lines.Add(Loc.T("season.points", "a", r.pointsBefore, "b", r.pointsAfter, "league", Loc.T("league." + r.leagueAfter)));
        if (r.chests.Count > 0) lines.Add(Loc.T("season.chests", "list", string.Join(", ", r.chests.Select(k => Loc.T("chest." + k)))));
      }
      if (!string.IsNullOrEmpty(s.rule)) lines.Add(Loc.T("rule." + s.rule, "origin", Loc.T("origin." + s.ruleOrigin)));
      // Adds one line listing the heroes' names, and nothing when the list is empty.
      void Heroes(string key, List<string> ids) {
        if (ids.Count > 0) lines.Add(Loc.T(key, "list", string.Join(", ", ids.Select(id => Loc.Name(id)))));
      }
      Heroes("season.featured", s.featured);
      Heroes("season.new", s.newHeroes);
      Heroes("season.in", s.heroesIn);
      Heroes("season.out", s.heroesOut);
      // Only the counts of augments in and out are shown, not their names.
      if (s.augmentsIn.Count + s.augmentsOut.Count > 0) lines.Add(Loc.T("season.augments", "a", s.augmentsIn.Count, "b", s.augmentsOut.Count));
      Line(box, string.Join("\n", lines), 24, Ui.Cream, -96, 470, TextAnchor.UpperLeft);

      Button(box, Loc.T("season.ok"), Look.Yellow, 0, async () => {
        // The dialog closes at once; the ack follows in the background.
        Ui.Clear(_over);
        // A null answer or a failure keeps the current profile, and a failed ack is silent.
        try { _profile = await Api.AckSeason() ?? _profile; }
        catch (Exception) { }
        if (!Visible) return;
        Render();
        // The season's screen is where the name is chosen.
        AskName();
      });
    }

    void AskName() {
      var box = Box(Loc.T("name.title"), 820, 460);
      Line(box, Loc.T("name.hint"), 22, Ui.Muted, -88, 60);
      var frame = Ui.Panel(box, "Champ", new Color(0.06f, 0.03f, 0.1f, 0.95f), false);
      Ui.At(frame.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -162), new Vector2(560, 60));
      var text = Ui.Label(frame.transform, "", 28, Ui.Cream, TextAnchor.MiddleLeft, false);
      Ui.Fill(text.rectTransform, 14);
      var field = frame.gameObject.AddComponent<InputField>();
      field.textComponent = text;
      // At most 24 characters can be typed, and the text is trimmed before it is sent.
      field.characterLimit = 24;
      field.text = _profile?.name ?? "";
      var result = Line(box, "", 24, Ui.Red, -236, 40);

      Button(box, Loc.T("name.ok"), Look.Yellow, 170, async () => {
        NameResult r;
        try { r = await Api.SetName(field.text.Trim()); }
        catch (Exception) { result.text = Loc.T("ui.serverError"); return; }
        // The server arbitrates: its refusal is what the player reads.
        if (r.result != "ok") { result.text = Loc.T("name." + r.result); return; }
        // A success without a profile keeps the old one, so the name shown may not change until
        // the next load.
        _profile = r.profile ?? _profile;
        Ui.Clear(_over);
        _app.Toast.Show(Loc.T("name.saved"));
        if (Visible) Render();
      });
      Button(box, Loc.T("name.later"), Look.Plum, -170, () => Ui.Clear(_over));
      field.ActivateInputField();
    }

    async void ShowLeaderboard() {
      LeaderboardDto lb;
      try { lb = await Api.Leaderboard(); }
      catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError")); return; }
      // If the lobby was hidden during the request, no dialog is opened.
      if (!Visible) return;
      var box = Box(Loc.T("lobby.leaderboard"), 900, 880);
      float y = -96;
      // At most twelve rows, 50 units apart from the top; the player's own row is gold.
      foreach (var row in lb.top.Take(12)) {
        Line(box, Loc.T("lobby.row", "rank", row.rank, "name", row.name, "league", Loc.T("league." + row.league), "points", row.points),
          26, row.me ? Ui.Gold : Ui.Cream, y, 44);
        y -= 50;
      }
      // The own-rank line sits just below the last row drawn; a rank of 0 or less reads as
      // unranked.
      Line(box, lb.myRank > 0 ? Loc.T("lobby.myRank", "n", lb.myRank) : Loc.T("lobby.unranked"), 28, Ui.Gold, y - 10, 44);
      Button(box, Loc.T("ui.close"), Look.Plum, 0, () => Ui.Clear(_over));
    }
  }
}
