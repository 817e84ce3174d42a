/*
 * Shows the heroes the server says the player owns as a grid of tiles, with one hero's sheet laid
 * over it that carries the upgrade button. Show draws at once, fetches the collection and draws
 * again. Every later change goes through Render, which clears the root and rebuilds the grid and,
 * when _hero is set, the sheet on top: picking a tile, going back, Escape, an upgrade answer.
 * CanUpgrade is static so the lobby's chest opening can colour its card bars the same way.
 */
using System;
using System.Linq;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client {
  /// <summary>The heroes owned on the server: level, cards toward the next one, écus it costs, in the
  /// season's pool or resting; a hero's sheet carries its upgrade.</summary>
  public sealed class CollectionScreen : MonoBehaviour {
    GameApp _app;
    RectTransform _root;
    /// <summary>
    /// Stays null until the first fetch answers; Render then draws only the frame, the title and
    /// the close button.
    /// </summary>
    CollectionDto _coll;
    /// <summary>
    /// The hero whose sheet is open; null means the grid alone is shown.
    /// </summary>
    HeroCardDto _hero;
    /// <summary>
    /// Recreated by every Render that draws a sheet, so it always points at the label of the sheet
    /// now on screen.
    /// </summary>
    Text _result;
    /// <summary>
    /// Raised by Hide, whether Hide comes from the close button or from Escape.
    /// </summary>
    public Action OnClosed;

    public static CollectionScreen Create(Transform parent, GameApp app) {
      var root = Ui.Fill(Ui.Node(parent, "Collection"));
      var screen = root.gameObject.AddComponent<CollectionScreen>();
      screen._app = app;
      screen._root = root;
      root.gameObject.SetActive(false);
      return screen;
    }

    public async void Show() {
      gameObject.SetActive(true);
      transform.SetAsLastSibling();
      // The sheet is dropped and the screen redrawn before the fetch, so a reopened screen shows
      // the last collection it had while the new one loads.
      _hero = null;
      Render();
      try { _coll = await Api.Collection(); }
      catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError")); return; }
      // The player may have closed the screen during the await; a hidden screen is not redrawn.
      if (gameObject.activeSelf) Render();
    }

    public void Hide() {
      gameObject.SetActive(false);
      OnClosed?.Invoke();
    }

    public bool OpenFirstUpgradable() {
      // With no collection yet, the null-conditional leaves _hero null and the method returns
      // false.
      _hero = _coll?.heroes.FirstOrDefault(h => CanUpgrade(_coll, h));
      if (_hero == null) return false;
      Render();
      return true;
    }

    public async void PressUpgrade() {
      if (_hero == null) return;
      // The id is kept because the hero object is replaced when the server's collection replaces
      // _coll.
      string id = _hero.id;
      CollectionResult r;
      try { r = await Api.Upgrade(id); }
      catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError")); return; }
      // An answer without a collection keeps the old one, and the hero is looked up again in
      // whichever is current.
      if (r.collection != null) _coll = r.collection;
      _hero = _coll.heroes.FirstOrDefault(h => h.id == id);
      // Render must come before writing _result, since it builds a new sheet and with it a new
      // result label.
      if (!gameObject.activeSelf || _hero == null) return;
      Render();
      // The server's refusal is shown as it names it (NotEnoughCards, MaxLevel…).
      _result.text = r.error == null ? Loc.T("collection.upgraded", "n", _hero.level) : Loc.T("error." + r.error);
      _result.color = r.error == null ? Ui.Green : Ui.Red;
      if (r.error == null) Sfx.Play(Snd.LevelUp);
    }

    /// <summary>Enough cards and écus, below the league's cap; the server still has the last word.</summary>
    internal static bool CanUpgrade(CollectionDto c, HeroCardDto h)
      => h.cardsNeeded > 0 && h.cards >= h.cardsNeeded && c.ecus >= h.ecusNeeded && (c.cap <= 0 || h.level < c.cap);

    void Render() {
      Ui.Clear(_root);
      Veil();
      var box = Ui.Panel(_root, "Boite", Ui.Plum).rectTransform;
      Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1700, 980));
      Label(box, Loc.T("collection.title"), 44, Ui.Gold, new Vector2(.5f, 1), 0, -20, 900, 60);
      var close = Ui.Button(box, Loc.T("ui.close"), Look.Plum, Hide, 24);
      Ui.At(close.Rect, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-20, -20), new Vector2(200, 60));
      if (_coll == null) return;
      Label(box, Loc.T("lobby.ecus", "n", _coll.ecus), 30, Ui.Gold, new Vector2(0, 1), 40, -24, 400, 50, TextAnchor.MiddleLeft);

      var grid = Ui.Node(box, "Heros");
      Ui.At(grid, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -100), new Vector2(1640, 860));
      var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
      layout.cellSize = new Vector2(190, 272);
      layout.spacing = new Vector2(12, 10);
      layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
      layout.constraintCount = 8;
      layout.childAlignment = TextAnchor.UpperCenter;
      // Eight fixed columns of 190 by 272 cells; the rows grow with the number of heroes.
      foreach (var h in _coll.heroes) Tile(grid, h);
      // The sheet is built after the grid, so its veil lies above the tiles and takes their
      // clicks.
      if (_hero != null) Sheet(_hero);
    }

    void Tile(RectTransform grid, HeroCardDto h) {
      var tile = Ui.Panel(grid, "Carte", Color.Lerp(Ui.PlumLight, Ui.CostColor(h.cost), .35f), false).rectTransform;
      // Resting heroes are drawn at 40% opacity.
      var face = Ui.Rect(tile, "Portrait", h.active ? Color.white : new Color(1, 1, 1, .4f), Ui.Portrait(h.id));
      Ui.At(face.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -6), new Vector2(140, 140));
      face.preserveAspect = true;
      // The name is the button, so the sheet opens from it.
      var name = Ui.Button(tile, Loc.Name(h.id), Look.Ghost, () => { _hero = h; Render(); }, 22);
      Ui.At(name.Rect, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -146), new Vector2(184, 40));
      Label(tile, Loc.T("collection.level", "n", h.level), 20, Ui.Gold, new Vector2(.5f, 1), 0, -186, 180, 26);
      Cards(tile, h, -214, 176);
      Label(tile, h.active ? Loc.T("collection.ecus", "n", h.ecusNeeded) : Loc.T("collection.resting"), 17,
        h.active ? Ui.Muted : Ui.Red, new Vector2(.5f, 1), 0, -244, 180, 24);
    }

    void Sheet(HeroCardDto h) {
      Veil();
      var box = Ui.Panel(_root, "Fiche", Ui.Plum).rectTransform;
      Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(860, 640));
      var face = Ui.Rect(box, "Portrait", Color.white, Ui.Portrait(h.id));
      Ui.At(face.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -30), new Vector2(260, 260));
      face.preserveAspect = true;
      var def = Catalog.Get(h.id);
      var at = new Vector2(0, 1);
      Label(box, Loc.Name(h.id), 44, Ui.Gold, at, 320, -30, 500, 56, TextAnchor.MiddleLeft);
      Label(box, Loc.T("rarity." + h.cost) + "  ·  " + Loc.T("origin." + def.Origin) + "  ·  " + Loc.T("role." + def.Role),
        22, Ui.CostColor(h.cost), at, 320, -92, 510, 34, TextAnchor.MiddleLeft);
      Label(box, Loc.T("collection.levelOf", "n", h.level, "max", _coll.maxLevel), 28, Ui.Cream, at, 320, -140, 510, 40, TextAnchor.MiddleLeft);
      // Level 1 gives no bonus. Example: level 3 with bonusPerLevel 5 shows 10.
      Label(box, Loc.T("collection.bonus", "p", (h.level - 1) * _coll.bonusPerLevel), 22, Ui.Muted, at, 320, -184, 510, 32, TextAnchor.MiddleLeft);
      Label(box, Loc.T(h.active ? "collection.active" : "collection.resting"), 22, h.active ? Ui.Green : Ui.Red, at, 320, -222, 510, 32, TextAnchor.MiddleLeft);
      Cards(box, h, -320, 500);
      Label(box, Loc.T("collection.cost", "n", h.ecusNeeded, "have", _coll.ecus), 24, Ui.Cream, new Vector2(.5f, 1), 0, -370, 780, 36);
      _result = Label(box, "", 26, Ui.Cream, new Vector2(.5f, 1), 0, -420, 780, 40);

      // At max level the button reads as maxed and is disabled. Below it the button stays
      // clickable even when CanUpgrade is false, and the server's refusal is then shown in
      // _result.
      bool max = h.level >= _coll.maxLevel;
      var up = Ui.Button(box, Loc.T(max ? "collection.max" : "collection.upgrade"), CanUpgrade(_coll, h) ? Look.Green : Look.Plum, PressUpgrade, 28);
      Ui.At(up.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(170, 30), new Vector2(300, 80));
      up.Interactable = !max;
      var back = Ui.Button(box, Loc.T("collection.back"), Look.Blue, () => { _hero = null; Render(); }, 26);
      Ui.At(back.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-170, 30), new Vector2(300, 80));
    }

    void Cards(RectTransform parent, HeroCardDto h, float y, float w) {
      var fill = Ui.Bar(parent, CanUpgrade(_coll, h) ? Ui.Green : Ui.Blue, out var bar);
      Ui.At(bar, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, y), new Vector2(w, 28));
      // Example: 6 cards of 10 fills the bar to 0.6. A hero with no cards needed shows a full bar.
      Ui.SetBar(fill, h.cardsNeeded > 0 ? (float)h.cards / h.cardsNeeded : 1f);
      Ui.Fill(Ui.Label(bar, Loc.T("ui.cards", "a", h.cards, "b", h.cardsNeeded), 18, Ui.Cream).rectTransform);
    }

    void Veil() {
      // A full-screen raycast target, so clicks cannot reach what lies beneath the panel drawn
      // after it.
      var veil = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, 0.7f));
      Ui.Fill(veil.rectTransform);
      veil.raycastTarget = true;
    }

    static Text Label(RectTransform parent, string text, int size, Color color, Vector2 anchor, float x, float y, float w, float h,
        TextAnchor align = TextAnchor.MiddleCenter) {
      var t = Ui.Label(parent, text, size, color, align);
      Ui.At(t.rectTransform, anchor, anchor, new Vector2(x, y), new Vector2(w, h));
      Ui.Fit(t, 10);
      return t;
    }

    void Update() {
      // Escape steps back one layer: an open sheet closes to the grid, and from the grid the
      // screen hides.
      if (!Input.GetKeyDown(KeyCode.Escape)) return;
      if (_hero == null) Hide();
      else { _hero = null; Render(); }
    }
  }
}
