/*
 * Plays one match, identified by a token, against a server that holds all the state. Begin resets
 * everything and starts Loop, which polls the state every half second, applies it, plays any round
 * not yet seen through Fight and finishes with End. Apply replaces _s and, unless a fight is
 * playing, Refresh redraws the planning HUD and the board and shows at most one choice panel.
 * Player actions go through Act, whose answer also passes through Apply. Each await compares the
 * token taken before it with the current one, so answers that arrive after Hide or End are
 * dropped. _fighting and _ended gate input, actions and redraws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client {
  /// <summary>The match: planning over the board, each round's fight replayed, the podium at the
  /// end. The server's state is the only truth, and every answer it gives replaces it.</summary>
  public sealed class MatchScreen : MonoBehaviour {
    /// <summary>
    /// Keys 1 to 5 buy shop slots 0 to 4; Update indexes _cards with them, so the shop needs at
    /// least five cards.
    /// </summary>
    static readonly KeyCode[] BuyKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
    // The shop band, in canvas units at the bottom of the screen; a unit dropped over it is sold.
    const float ShopW = 1240f, ShopH = 250f;

    GameApp _app;
    RectTransform _plan, _shop, _items, _players, _synergies, _modal, _options, _banner;
    MatchBoard _board;
    Coach _coach;
    Guide _guide;
    BattleDirector _director;
    string _token, _modalKey;
    StateDto _s;
    /// <summary>
    /// _seen is the result count already played. _readyRound is the round Ready was sent for, with
    /// 0 meaning none. _armed is the item index waiting for a unit, with -1 meaning none.
    /// </summary>
    int _seen, _readyRound, _armed = -1;
    bool _fighting, _ended;
    Coroutine _loop;
    /// <summary>
    /// _deadline is the unscaled time the current phase ends, from the server's remainingMs.
    /// _planAt is when planning was last shown, which gates autoplay's Ready.
    /// </summary>
    float _deadline, _planAt;
    UnitDto _selected;
    Text _round, _timer, _gold, _level, _hp, _streak, _info;
    RectTransform _xpFill;
    Ui.UiButton _reroll, _xp, _ready;
    Image _sellVeil;
    /// <summary>
    /// Built once in Build with one button per shop slot; Refresh refills them in place.
    /// </summary>
    readonly List<Ui.UiButton> _cards = new List<Ui.UiButton>();

    public static MatchScreen Create(Transform parent, GameApp app) {
      var root = Ui.Fill(Ui.Node(parent, "Match"), 0f);
      var m = root.gameObject.AddComponent<MatchScreen>();
      m._app = app;
      m.Build(root);
      root.gameObject.SetActive(false);
      return m;
    }

    public void Hide() {
      // Clearing the token makes any request still in flight drop its answer, and ends Loop on its
      // next check.
      if (_loop != null) StopCoroutine(_loop);
      _loop = null;
      _token = null;
      _s = null;
      if (_board != null) { _board.Show(false); _board.Clear(); }
      if (_director != null) _director.Clear();
      if (_coach != null) _coach.Hide();
      if (_guide != null) _guide.Hide();
      CloseModal();
      gameObject.SetActive(false);
    }

    public void Begin(string token) {
      gameObject.SetActive(true);
      transform.SetAsLastSibling();
      Ui.Refont(transform);
      _token = token;
      _s = null;
      // The counters start from zero for a new match, so the first state with results plays its
      // newest fight.
      _seen = _readyRound = 0;
      _armed = -1;
      _selected = null;
      _fighting = _ended = false;
      CloseModal();
      _guide.Restart();
      _coach.Hide();
      // Planning stays hidden until the first state arrives; Refresh shows it.
      _plan.gameObject.SetActive(false);
      // The match framing keeps the bench above the shop band.
      _app.Rig.CurrentMode = CameraRig.Mode.Match;
      _board.Show(true);
      Music.Play(Track.Planning);
      _planAt = Time.unscaledTime;
      _loop = StartCoroutine(Loop());
    }

    /// <summary>A component or a recipe, drawn as the colour and icon of its components.</summary>
    public static Image ItemIcon(RectTransform parent, int item, float size) {
      ItemDef def = Items.Get(item);
      Image disc = Ui.Rect(parent, "Objet", Color.white, Ui.Circle());
      Ui.At(disc.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size));
      // A component shows its own icon; a recipe shows its two components side by side on a disc
      // of their blended colours.
      int[] parts = def.IsComponent ? new[] { def.Id } : new[] { def.A, def.B };
      disc.color = def.IsComponent ? Ui.ComponentColor[def.Id] : Color.Lerp(Ui.ComponentColor[def.A], Ui.ComponentColor[def.B], .5f);
      for (int i = 0; i < parts.Length; i++) {
        // Example: at size 60 a component's icon is 37.2 wide and centred, while a recipe's two
        // icons are 27.6 wide at x of -12 and +12.
        float s = size * (parts.Length == 1 ? .62f : .46f);
        float x = parts.Length == 1 ? 0 : (i == 0 ? -.2f : .2f) * size;
        Ui.At(Ui.Icon(disc.transform, Ui.ComponentIcon[parts[i]], s).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, 0), new Vector2(s, s));
      }
      return disc;
    }

    /// <summary>The server's replay as the library's: events travel as [tick, type, src, dst, amount].</summary>
    public static Replay ToReplay(ReplayDto d) {
      var r = new Replay();
      foreach (var u in d.units)
        r.Units.Add(new ReplayUnit {
          Id = u.id, Team = u.team, CreatureId = u.creatureId, Stars = u.stars, MaxHp = u.maxHp, MaxMana = u.maxMana,
          Branch = Enum.TryParse(u.branch, out Branch b) ? b : Branch.None, Awakened = u.awakened
        });
      r.Frames.AddRange(d.frames);
      foreach (var e in d.events)
        r.Events.Add(new CombatEvent { Tick = e[0], Type = (CombatEventType)e[1], Src = e[2], Dst = e[3], Amount = e[4] });
      return r;
    }

    // ---------------------------------------------------------------------------------------------
    void Build(RectTransform root) {
      // Every planning widget lives under _plan, so hiding it hides the whole HUD at once.
      _plan = Ui.Fill(Ui.Node(root, "Preparation"), 0f);

      Image top = Ui.Panel(_plan, "Bandeau", new Color(.08f, .05f, .12f, .88f), true);
      Ui.At(top.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -10), new Vector2(1180, 84));
      RectTransform row = Ui.Node(top.transform, "Rangee");
      Ui.Fill(row, 8f);
      Ui.Row(row, 18f);
      _round = Stat(row, null, 250);
      _timer = Stat(row, "clock", 110);
      _hp = Stat(row, "heart", 110);
      _gold = Stat(row, "coin", 110);
      _level = Stat(row, "levelup", 150);
      RectTransform xpRoot;
      _xpFill = Ui.Bar(row, Ui.Blue, out xpRoot);
      xpRoot.sizeDelta = new Vector2(150, 22);
      _streak = Stat(row, "flame", 100);

      var quit = Ui.Button(_plan, Loc.T("match.forfeit"), Look.Ghost, AskForfeit, 22);
      Ui.At(quit.Rect, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-16, -16), new Vector2(210, 60));

      Image list = Ui.Panel(_plan, "Joueurs", new Color(.08f, .05f, .12f, .8f), false);
      _players = list.rectTransform;
      Ui.At(_players, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(14, 90), new Vector2(300, 580));
      Ui.Column(_players, 6f);

      _synergies = Ui.Node(_plan, "Synergies");
      Ui.At(_synergies, new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(-14, 60), new Vector2(200, 560));
      Ui.Column(_synergies, 6f);

      Image shop = Ui.Panel(_plan, "Boutique", new Color(.08f, .05f, .12f, .9f), true);
      _shop = shop.rectTransform;
      Ui.At(_shop, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 8), new Vector2(ShopW, ShopH - 16));
      // The labels carry the fixed costs from Match; affordability is set in Refresh.
      _reroll = Ui.Button(_shop, Loc.T("ui.rerollShort") + "  " + Match.RerollCost, Look.Blue, Reroll, 24);
      Ui.At(_reroll.Rect, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(14, 52), new Vector2(180, 86));
      _xp = Ui.Button(_shop, Loc.T("ui.xpShort") + "  " + Match.XpCost, Look.Plum, BuyXp, 24);
      Ui.At(_xp.Rect, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(14, -52), new Vector2(180, 86));
      RectTransform cards = Ui.Node(_shop, "Cartes");
      Ui.At(cards, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(30, 0), new Vector2(1000, 214));
      Ui.Row(cards, 12f);
      for (int i = 0; i < Match.ShopSize; i++) {
        // A copy per pass, so each button's lambda buys its own slot.
        int slot = i;
        var card = Ui.Button(cards, "", Look.Plum, () => Buy(slot), 20);
        card.Rect.sizeDelta = new Vector2(186, 210);
        // The name label is moved to the card's foot, leaving the top for the portrait and icons
        // that Card adds.
        Ui.At(card.Text.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 34), new Vector2(176, 32));
        _cards.Add(card);
      }
      // Covers the shop while the board reports a unit dragged over it.
      _sellVeil = Ui.Rect(_shop, "Vente", new Color(.75f, .18f, .2f, .85f));
      Ui.Fill(_sellVeil.rectTransform, 0f);
      Ui.Fill(Ui.Label(_sellVeil.transform, Loc.T("match.sell"), 48, Ui.Cream).rectTransform, 0f);
      _sellVeil.gameObject.SetActive(false);

      _ready = Ui.Button(_plan, Loc.T("ui.ready"), Look.Green, Ready, 32);
      Ui.At(_ready.Rect, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-16, 20), new Vector2(240, 110));

      _items = Ui.Node(_plan, "Objets");
      // The item row sits just above the shop band, left side; the selection text sits opposite on
      // the right.
      Ui.At(_items, new Vector2(0, 0), new Vector2(0, 0), new Vector2(20, ShopH + 6), new Vector2(620, 70));
      Ui.Row(_items, 8f, TextAnchor.MiddleLeft);
      _info = Ui.Label(_plan, "", 24, Ui.Cream, TextAnchor.MiddleRight);
      Ui.At(_info.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-20, ShopH + 6), new Vector2(760, 70));

      _board = MatchBoard.Create(_app);
      // The board accepts input only while planning is visible and no choice panel, fight or
      // ending is up.
      _board.CanInteract = () => _plan.gameObject.activeSelf && _modal == null && !_fighting && !_ended;
      _board.OverShop = OverShop;
      _board.OnSellHover = on => _sellVeil.gameObject.SetActive(on);
      _board.OnSelect = Select;
      // The board's commands go through Act like the buttons'; the task is discarded.
      _board.OnAct = cmd => _ = Act(cmd, null);

      _coach = Coach.Create(_plan);
      // Past the last card the coach gets null.
      _coach.ShopCard = i => i < _cards.Count ? _cards[i].Rect : null;
      _coach.Items = _items;
      _coach.XpButton = _xp.Rect;
      _coach.Shop = _shop;
      _guide = Guide.Create(_plan);
      _guide.Shop = _shop;
      _guide.ShopFirstCard = _cards[0].Rect;
      _guide.Ready = _ready.Rect;
      _guide.Xp = _xp.Rect;
      _guide.Reroll = _reroll.Rect;
      _guide.Synergies = _synergies;
      // The board has no rectangle of its own: the glow rings the area where it shows.
      _guide.Board = Ui.Node(_plan, "Plateau");
      Ui.At(_guide.Board, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(900, 420));

      var fight = new GameObject("Combat");
      // The director lives under the app object, outside this screen's hierarchy.
      fight.transform.SetParent(_app.transform, false);
      _director = fight.AddComponent<BattleDirector>();
      _director.Rig = _app.Rig;
      _director.Hud = _app.Hud;
    }

    static Text Stat(RectTransform row, string icon, float width) {
      RectTransform box = Ui.Node(row, "Valeur");
      box.sizeDelta = new Vector2(width, 60);
      if (icon != null) Ui.At(Ui.Icon(box, icon, 36).rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(36, 36));
      Text t = Ui.Label(box, "", 28, Ui.Cream, icon == null ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft);
      // The 42-unit left offset leaves room for the 36-unit icon.
      Ui.Fill(t.rectTransform, 0f).offsetMin = new Vector2(icon == null ? 0 : 42, 0);
      Ui.Fit(t, 14);
      return t;
    }

    bool OverShop(Vector2 mouse) {
      // A scaler matching width and height half and half scales by their geometric mean.
      float k = Mathf.Sqrt(Screen.width / 1920f * Screen.height / 1080f);
      return mouse.y < ShopH * k && Mathf.Abs(mouse.x - Screen.width * .5f) < ShopW * .5f * k;
    }

    // ---------------------------------------------------------------------------------------------
    IEnumerator Loop() {
      while (_token != null) {
        var task = Api.State(_token);
        while (!task.IsCompleted) yield return null;
        // Hide or End may have cleared the token during the request.
        if (_token == null) yield break;
        // A failed poll is retried after 1.5 seconds and changes nothing on screen.
        if (task.IsFaulted || task.Result == null) {
          _app.Toast.Show(Loc.T("ui.serverError"));
          yield return new WaitForSeconds(1.5f);
          continue;
        }
        Apply(task.Result);
        // The fight not yet shown comes first, the one that ended the match included; only the
        // newest is played when several were missed.
        if (_s.resultsCount > _seen && !_ended) yield return Fight(_s.resultsCount);
        if (_ended) yield break;
        if (_s.Over) { End(); yield break; }
        // Autoplay leaves the planning up a moment, so a capture sees each round's board.
        if (_app.Autoplay && _s.phase == "Planning" && !_s.ready && _readyRound != _s.round && Time.unscaledTime > _planAt + 2f) Ready();
        yield return new WaitForSeconds(.5f);
      }
    }

    void Apply(StateDto s) {
      // States after the end are ignored, so the end panel is not redrawn over.
      if (s == null || s.me == null || _ended) return;
      // The level-up sound compares with the previous state, so the first state never plays it.
      if (_s != null && s.me.level > _s.me.level) Sfx.Play(Snd.LevelUp);
      _s = s;
      _deadline = Time.unscaledTime + s.remainingMs / 1000f;
      // During a fight the state is only stored; Fight calls Refresh when it finishes.
      if (!_fighting) Refresh();
    }

    static List<UnitDto> Owned(MeDto me) =>
      me.board.Select(b => b.unit).Concat(me.bench.Where(u => u != null)).ToList();

    void Refresh() {
      StateDto s = _s;
      MeDto me = s.me;
      _plan.gameObject.SetActive(true);
      _round.text = Loc.T("match.round", "s", s.stage, "r", s.roundInStage) + (string.IsNullOrEmpty(s.kind) ? "" : "  " + Loc.T("match.kind." + s.kind));
      _hp.text = me.hp.ToString();
      _gold.text = me.gold.ToString();
      _level.text = Loc.T("match.level", "n", me.level);
      // Example: 3 of 6 xp fills the bar half; with no next level it stays full.
      Ui.SetBar(_xpFill, me.xpToNext > 0 ? (float)me.xp / me.xpToNext : 1f);
      // A win streak reads "+3", a loss streak "-2", and no streak "0".
      _streak.text = me.streak > 0 ? "+" + me.streak : me.streak.ToString();

      // Slots beyond the shop's size are drawn empty and disabled.
      for (int i = 0; i < _cards.Count; i++) Card(_cards[i], i < me.shop.Count ? me.shop[i] : null, me.gold);
      _reroll.Interactable = me.gold >= Match.RerollCost;
      _xp.Interactable = me.gold >= Match.XpCost && me.level < Match.MaxLevel;
      // Ready counts as sent once the player pressed it for this round, so the button stays
      // disabled before the server confirms.
      bool ready = s.ready || _readyRound == s.round;
      _ready.Interactable = s.phase == "Planning" && !ready;
      _ready.Text.text = Loc.T(ready ? "match.waiting" : "ui.ready");

      var owned = Owned(me);
      // The selection is found again by id because every poll brings new objects; a sold or merged
      // unit clears it.
      _selected = _selected == null ? null : owned.FirstOrDefault(u => u.id == _selected.id);
      ShowSelected();
      ItemBar(me);
      Players(s);
      Synergies(me);
      _board.Sync(s);

      // One choice at a time, the new 2★ first; each stays up until it is made.
      UnitDto pending = owned.FirstOrDefault(u => u.pending);
      // The forfeit question outranks every other panel. After it come a pending branch, an
      // augment offer, then a carousel pick, and with none of them the panel closes.
      if (_modalKey == "quit") { } // left up until answered
      else if (pending != null) ChooseBranch(pending);
      else if (s.phase == "Planning" && me.augmentOffer != null && me.augmentOffer.Any(a => a != null)) Augment(me.augmentOffer);
      else if (s.phase == "Planning" && s.carousel.Count > 0 && me.carouselPick < 0) Carousel(s.carousel);
      else CloseModal();

      // The tutorial match is guided by Guide; other matches get Coach's hints.
      if (s.tutorial) _guide.Tick(s, _modal != null);
      else _coach.Tick(s, owned, _modal != null);
    }

    void Card(Ui.UiButton card, string id, int gold) {
      // The card's own pieces are rebuilt; the button's label and its background stay.
      for (int i = card.Rect.childCount - 1; i >= 0; i--)
        if (card.Rect.GetChild(i) != card.Text.transform) Destroy(card.Rect.GetChild(i).gameObject);
      CreatureDef def = id == null ? null : Catalog.Get(id);
      // A card can be bought only when it holds a creature the player can afford.
      card.Interactable = def != null && gold >= def.Cost;
      card.Text.text = id == null ? "" : Loc.Name(id);
      card.Image.color = def == null ? new Color(1, 1, 1, .05f) : Color.Lerp(Ui.PlumLight, Ui.CostColor(def.Cost), .35f);
      if (def == null) return;
      Image face = Ui.Rect(card.Rect, "Portrait", Color.white, Ui.Portrait(id));
      Ui.At(face.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -6), new Vector2(140, 140));
      face.preserveAspect = true;
      Ui.At(Ui.Icon(card.Rect, Ui.OriginIcon[def.Origin.ToString()], 30).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(30, 30));
      Ui.At(Ui.Icon(card.Rect, Ui.RoleIcon[def.Role.ToString()], 30).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -42), new Vector2(30, 30));
      Ui.At(Ui.Icon(card.Rect, "coin", 26).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-18, 6), new Vector2(26, 26));
      Ui.At(Ui.Label(card.Rect, def.Cost.ToString(), 26, Ui.Gold).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(14, 4), new Vector2(40, 30));
    }

    void ItemBar(MeDto me) {
      Ui.Clear(_items);
      for (int i = 0; i < me.items.Count; i++) {
        int index = i;
        // The armed item is drawn yellow; every press goes through UseItem.
        var b = Ui.Button(_items, "", i == _armed ? Look.Yellow : Look.Ghost, () => UseItem(index), 16);
        b.Rect.sizeDelta = new Vector2(64, 64);
        ItemIcon(b.Rect, me.items[i], 54);
      }
    }

    void Players(StateDto s) {
      Ui.Clear(_players);
      // Living players first, then by hit points from highest.
      foreach (PlayerDto p in s.players.OrderByDescending(p => p.alive).ThenByDescending(p => p.hp)) {
        Image line = Ui.Panel(_players, "Joueur", p.me ? new Color(1f, .8f, .25f, .3f) : new Color(1, 1, 1, p.alive ? .08f : .03f), p.opponent);
        line.rectTransform.sizeDelta = new Vector2(288, 56);
        // Opponents are marked with crossed swords, and eliminated players show their final
        // placement.
        string name = (p.opponent ? "⚔ " : "") + p.name + (p.alive ? "" : "  #" + p.placement);
        Text t = Ui.Label(line.transform, name, 20, p.alive ? Ui.Cream : Ui.Muted, TextAnchor.UpperLeft);
        Ui.At(t.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -4), new Vector2(200, 28));
        Ui.Fit(t, 12);
        Ui.At(Ui.Label(line.transform, p.hp.ToString(), 20, Ui.Cream, TextAnchor.MiddleRight).rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-8, -4), new Vector2(70, 28));
        RectTransform bar;
        // Example: 60 hit points out of a starting 100 fills the bar to 0.6.
        Ui.SetBar(Ui.Bar(line.transform, p.me ? Ui.Gold : Ui.Green, out bar), p.hp / (float)Match.StartHp);
        Ui.At(bar, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10, 6), new Vector2(268, 14));
      }
    }

    void Synergies(MeDto me) {
      Ui.Clear(_synergies);
      // A trait counts each distinct creature on the board once.
      var counts = new Dictionary<string, int>();
      foreach (string id in me.board.Select(b => b.unit.creature).Distinct()) {
        CreatureDef d = Catalog.Get(id);
        // Each creature adds one to its origin and one to its role, keyed by their icon names.
        foreach (string key in new[] { Ui.OriginIcon[d.Origin.ToString()], Ui.RoleIcon[d.Role.ToString()] })
          counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
      }
      foreach (var kv in counts.OrderByDescending(kv => kv.Value)) {
        Image line = Ui.Panel(_synergies, "Trait", new Color(.08f, .05f, .12f, .8f), false);
        line.rectTransform.sizeDelta = new Vector2(130, 50);
        Ui.At(Ui.Icon(line.transform, kv.Key, 38).rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(8, 0), new Vector2(38, 38));
        Ui.At(Ui.Label(line.transform, kv.Value.ToString(), 28, Ui.Gold).rectTransform, new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(-10, 0), new Vector2(60, 40));
      }
    }

    void Select(UnitDto u) {
      // An item chosen first goes to the next unit picked.
      if (u != null && _armed >= 0) {
        _ = Act(new { cmd = "equip", item = _armed, unit = u.id }, Snd.Buy);
        _armed = -1;
      }
      _selected = u;
      ShowSelected();
    }

    void ShowSelected() {
      UnitDto u = _selected;
      // Example line: the unit's name, "★★" for 2 stars, then its sell value.
      _info.text = u == null ? (_armed >= 0 ? Loc.T("match.pickUnit") : "")
        : Loc.Name(u.creature, u.branch, u.awakened) + "  " + new string('★', u.stars) + "  ·  " + Loc.T("match.sellValue", "n", u.sellValue);
    }

    void UseItem(int index) {
      // With a unit selected, the item goes to it at once. Otherwise a press arms the item, and
      // pressing the armed one again disarms it.
      if (_selected != null) { _ = Act(new { cmd = "equip", item = index, unit = _selected.id }, Snd.Buy); return; }
      _armed = _armed == index ? -1 : index;
      ItemBar(_s.me);
      ShowSelected();
    }

    // ---------------------------------------------------------------------------------------------
    async void Buy(int slot) {
      // Guide.Bought is set only when the server accepted the purchase.
      if (await Act(new { cmd = "buy", slot }, Snd.Buy)) _guide.Bought = true;
    }

    void Reroll() => _ = Act(new { cmd = "reroll" }, Snd.Reroll);
    void BuyXp() => _ = Act(new { cmd = "xp" }, Snd.Buy);

    /// <summary>Sends one action; the state in the answer replaces ours, refusal or not.</summary>
    async Task<bool> Act(object cmd, Snd? done) {
      string token = _token;
      // No action goes out without a match, during a fight or after the end; those calls return
      // false.
      if (token == null || _fighting || _ended) return false;
      ActionResult r;
      try { r = await Api.Act(token, cmd); }
      catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError")); return false; }
      // An answer for a match that has since been left is dropped.
      if (token != _token || r == null) return false;
      if (r.error != null) {
        string key = "match.error." + r.error, text = Loc.T(key);
        // When the lookup gives back the key itself, the generic error message is shown instead.
        _app.Toast.Show(text == key ? Loc.T("match.error") : text);
      } else if (done.HasValue) Sfx.Play(done.Value);
      // The answer's state replaces ours even on a refusal, so the screen matches what the server
      // kept.
      Apply(r.state);
      return r.error == null;
    }

    async void Ready() {
      if (_s == null || _token == null) return;
      string token = _token;
      int round = _s.round;
      // The round is marked before the request, so the button and autoplay treat it as sent right
      // away.
      _readyRound = round;
      _ready.Interactable = false;
      _ready.Text.text = Loc.T("match.waiting");
      try { await Api.Ready(token, round); }
      catch (Exception) { if (token == _token) { _readyRound = 0; _app.Toast.Show(Loc.T("ui.serverError")); } }
    }

    void AskForfeit() {
      // Keyed "quit", which Refresh leaves up until one of the two options is chosen.
      Modal("quit", Loc.T("match.forfeitAsk"));
      Option(Loc.T("match.forfeitYes"), Look.Red, Forfeit);
      Option(Loc.T("match.forfeitNo"), Look.Blue, CloseModal);
    }

    async void Forfeit() {
      string token = _token;
      CloseModal();
      if (token == null) return;
      ActionResult r;
      try { r = await Api.Forfeit(token); }
      catch (Exception) { _app.Toast.Show(Loc.T("ui.serverError")); return; }
      // A stale answer or one without state is ignored.
      if (token != _token || r?.state == null) return;
      if (r.error != null) _app.Toast.Show(Loc.T("match.error"));
      Apply(r.state);
      // The match ends at once: no fight still to show holds the placement back.
      if (_s.Over && !_fighting) { StopCoroutine(_loop); End(); }
    }

    // ---------------------------------------------------------------------------------------------
    void ChooseBranch(UnitDto u) {
      // The key includes the unit's id, so the panel is built once per pending unit and not on
      // every poll.
      if (!Modal("branch" + u.id, Loc.T("match.branch", "name", Loc.Name(u.creature)))) return;
      foreach (string b in new[] { "A", "B" })
        Option(Loc.Name(u.creature, b), Look.Yellow, () => _ = Act(new { cmd = "branch", unit = u.id, branch = b }, Snd.LevelUp), Ui.Portrait(u.creature, b));
    }

    void Augment(List<string> offer) {
      // The key lists the offer, so a new offer rebuilds the panel and a repeated one does not.
      if (!Modal("augment" + string.Join(",", offer), Loc.T("match.augment"))) return;
      for (int i = 0; i < offer.Count; i++) {
        int index = i;
        // Null entries are skipped, but each option sends its position in the full offer.
        if (offer[i] != null) Option(Loc.T("aug." + offer[i]), Look.Plum, () => _ = Act(new { cmd = "augment", index }, Snd.CardRare));
      }
    }

    void Carousel(List<CarouselDto> slots) {
      // Keyed by each slot's creature and item, so a changed carousel rebuilds.
      if (!Modal("carousel" + string.Join(",", slots.Select(c => c.creature + c.item)), Loc.T("match.carousel"))) return;
      for (int i = 0; i < slots.Count; i++) {
        int slot = i;
        var b = Option(Loc.Name(slots[i].creature), Look.Plum, () => _ = Act(new { cmd = "carousel", slot }, Snd.Buy), Ui.Portrait(slots[i].creature));
        RectTransform icon = ItemIcon(b.Rect, slots[i].item, 48).rectTransform;
        Ui.At(icon, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-6, -6), new Vector2(48, 48));
      }
    }

    /// <summary>Opens a choice panel; false when the same one is already up, so polls do not
    /// rebuild it.</summary>
    bool Modal(string key, string title) {
      if (_modalKey == key && _modal != null) return false;
      // Any other panel is replaced; the key and panel are set together so the next call can
      // compare them.
      CloseModal();
      _modalKey = key;
      Image veil = Ui.Rect(_plan, "Choix", new Color(.04f, .02f, .07f, .6f));
      // The veil takes clicks, and _modal being set also blocks the board and the hotkeys.
      veil.raycastTarget = true;
      _modal = Ui.Fill(veil.rectTransform, 0f);
      Image box = Ui.Panel(_modal, "Boite", Ui.Plum, true);
      Ui.At(box.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 60), new Vector2(1100, 440));
      Ui.At(Ui.Label(box.transform, title, 38, Ui.Gold).rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -20), new Vector2(1040, 60));
      _options = Ui.Node(box.transform, "Options");
      Ui.At(_options, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(1060, 300));
      Ui.Row(_options, 20f);
      return true;
    }

    Ui.UiButton Option(string label, Look look, Action pick, Sprite face = null) {
      var b = Ui.Button(_options, label, look, pick, 24);
      b.Rect.sizeDelta = new Vector2(face == null ? 300 : 220, face == null ? 110 : 280);
      if (face == null) return b;
      Ui.At(b.Text.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(210, 44));
      Image img = Ui.Rect(b.Rect, "Portrait", Color.white, face);
      Ui.At(img.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -10), new Vector2(200, 200));
      img.preserveAspect = true;
      return b;
    }

    void CloseModal() {
      // Safe to call with nothing open; it also clears the key so the same panel can reopen.
      if (_modal != null) Destroy(_modal.gameObject);
      _modal = null;
      _modalKey = null;
    }

    // ---------------------------------------------------------------------------------------------
    IEnumerator Fight(int round) {
      _fighting = true;
      var task = Api.Round(_token, round);
      while (!task.IsCompleted) yield return null;
      // The count is marked seen before the result is checked, so a round that failed to load is
      // not fetched again.
      _seen = round;
      RoundDto r = task.IsFaulted ? null : task.Result?.round;
      // A player already out has no fight of its own that round.
      if (r?.replay == null || r.replay.units.Count == 0 || r.replay.frames.Count == 0) { _fighting = false; yield break; }

      CloseModal();
      _coach.Hide();
      _guide.Hide();
      _plan.gameObject.SetActive(false);
      _selected = null;
      // Selection and armed item are dropped, since the units come back as new objects after the
      // fight.
      _armed = -1;
      // The director's Clear drops every bar of the Hud, so the planning units go and come back
      // after the fight.
      _board.Clear();
      _board.Show(false);
      Music.Play(Track.Combat);
      _director.Load(ToReplay(r.replay), r.winner, r.team, false);
      // OnEnd draws the result banner; OnFinished ends the wait below.
      bool done = false;
      _director.OnEnd = outcome => Outcome(r, outcome);
      _director.OnFinished = () => done = true;
      OpponentDto o = _s.opponent;
      // The foe is named "monsters" when there is no opponent, when the opponent is flagged as
      // monsters, or when the round carries loot.
      string them = o == null || o.monsters || r.loot != null ? Loc.T("match.monsters") : o.name;
      CombatIntro.Play(this, _app.Rig, _director, _app.Canvas.transform, _s.me.name, them,
        Loc.T("match.round", "s", _s.stage, "r", _s.roundInStage), null);
      while (!done) {
        // Music intensity rises as units fall. Example: 2 of 8 units still alive gives 0.75.
        Music.Intensity = 1f - _director.Units.Count(u => u.Alive) / (float)Mathf.Max(1, r.replay.units.Count);
        yield return null;
      }

      if (_banner != null) Destroy(_banner.gameObject);
      _director.Clear();
      Music.Intensity = 0f;
      _fighting = false;
      // When the match is over, planning stays hidden and Loop calls End next.
      if (_s.Over) yield break;
      Music.Play(Track.Planning);
      _board.Show(true);
      _planAt = Time.unscaledTime;
      // States that arrived during the fight were only stored, so the planning HUD is redrawn now.
      Refresh();
    }

    /// <summary>The round's result over the board: who won, the damage, what was looted.</summary>
    void Outcome(RoundDto r, string outcome) {
      Sfx.Play(outcome == "victory" ? Snd.RoundWon : Snd.RoundLost);
      Image box = Ui.Panel(transform, "Resultat", new Color(.08f, .05f, .12f, .9f), true);
      _banner = box.rectTransform;
      Ui.At(_banner, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(760, 180));
      Ui.At(Ui.Label(box.transform, Loc.T("match." + outcome), 56, outcome == "victory" ? Ui.Gold : Ui.Cream).rectTransform,
        new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(740, 70));
      // Damage is indexed by team and read only when the array is long enough. Example: team 0
      // with damage [5, 0] shows 5 taken.
      int taken = r.damage.Length > r.team ? r.damage[r.team] : 0;
      int dealt = r.damage.Length > 1 - r.team ? r.damage[1 - r.team] : 0;
      // Damage taken wins over damage dealt; a round with neither shows no damage text.
      string line = taken > 0 ? Loc.T("match.damageTaken", "n", taken) : dealt > 0 ? Loc.T("match.damageDealt", "n", dealt) : "";
      if (r.loot != null && r.loot.gold > 0) line += (line == "" ? "" : "   ") + Loc.T("match.lootGold", "n", r.loot.gold);
      Text t = Ui.Label(box.transform, line, 28, Ui.Cream);
      Ui.At(t.rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 62), new Vector2(740, 40));
      if (r.loot == null) return;
      for (int i = 0; i < r.loot.items.Count; i++)
        Ui.At(ItemIcon(_banner, r.loot.items[i], 44).rectTransform, new Vector2(.5f, 0), new Vector2(.5f, 0),
          new Vector2((i - (r.loot.items.Count - 1) * .5f) * 52f, 34), new Vector2(44, 44));
    }

    // ---------------------------------------------------------------------------------------------
    void End() {
      _ended = true;
      // Clearing the token stops any answer still in flight from applying.
      _token = null;
      CloseModal();
      _coach.Hide();
      _guide.Hide();
      _plan.gameObject.SetActive(false);
      _board.Clear();
      _board.Show(false);
      StateDto s = _s;
      // The three best units, by stars and then by cost, stand on the podium.
      var best = Owned(s.me).OrderByDescending(u => u.stars).ThenByDescending(u => Catalog.Get(u.creature).Cost).Take(3).ToList();
      // Placements from 1 up to Leagues.WinningPlaces play the win sound.
      Sfx.Play(s.placement >= 1 && s.placement <= Leagues.WinningPlaces ? Snd.Win : Snd.Lose);

      Image veil = Ui.Rect(transform, "Fin", new Color(.04f, .02f, .07f, .7f));
      veil.raycastTarget = true;
      _modal = Ui.Fill(veil.rectTransform, 0f);
      // The end panel takes the modal slot, so board input stays blocked.
      _modalKey = "end";
      Image box = Ui.Panel(_modal, "Boite", Ui.Plum, true);
      Ui.At(box.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 20), new Vector2(900, 900));
      Ui.At(Ui.Label(box.transform, Loc.T("match.place", "n", s.placement, "m", s.players.Count), 54, Ui.Gold).rectTransform,
        new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -24), new Vector2(860, 70));
      RectTransform area = Ui.Node(box.transform, "Podium");
      Ui.At(area, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(820, 380));
      // Layout is brought up to date now so the podium area has its final rectangle before
      // Podium.Show draws into it.
      Canvas.ForceUpdateCanvases();
      Podium.Show(area, best, s.placement);

      var lines = new List<string>();
      RatingChangeDto rc = s.ratingChange;
      if (s.ranked && rc != null) {
        int d = rc.pointsAfter - rc.pointsBefore;
        // Example: 1150 to 1200 shows "+50", and 1200 to 1150 shows "-50".
        lines.Add(Loc.T("match.points", "d", (d >= 0 ? "+" : "") + d, "n", rc.pointsAfter));
        if (rc.leagueAfter != rc.leagueBefore) lines.Add(Loc.T("match.league", "league", Loc.T("league." + rc.leagueAfter)));
      }
      if (s.chests != null) {
        if (s.chests.won.Count > 0) lines.Add(Loc.T("match.chestsWon", "list", string.Join(", ", s.chests.won.Select(k => Loc.T("chest." + k)))));
        if (s.chests.lost > 0) lines.Add(Loc.T("match.chestsLost", "n", s.chests.lost));
      }
      Text t = Ui.Label(box.transform, string.Join("\n", lines), 30, Ui.Cream, TextAnchor.UpperCenter);
      Ui.At(t.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -510), new Vector2(840, 220));
      Ui.Fit(t, 16);
      var back = Ui.Button(box.transform, Loc.T("match.toLobby"), Look.Yellow, _app.ShowLobby, 30);
      Ui.At(back.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(420, 90));
      _app.Snap("match_fin");
    }

    void Update() {
      if (_s == null || _ended) return;
      // The countdown rounds up. Example: 4.2 seconds left shows 5, and a passed deadline shows 0.
      _timer.text = Mathf.CeilToInt(Mathf.Max(0f, _deadline - Time.unscaledTime)).ToString();
      // Hotkeys work only while planning is on screen and no fight plays.
      if (!_plan.gameObject.activeSelf || _fighting) return;
      if (Input.GetKeyDown(KeyCode.Escape)) {
        // Esc closes what is open; with nothing open it offers to leave.
        if (_modalKey == "quit") CloseModal();
        else if (_selected != null || _armed >= 0) { _armed = -1; Select(null); ItemBar(_s.me); }
        else if (_modal == null) AskForfeit();
        return;
      }
      // While a choice panel is up, only Escape is handled.
      if (_modal != null) return;
      // A key buys only when its card is enabled, which already checks the gold.
      for (int i = 0; i < BuyKeys.Length; i++) if (Input.GetKeyDown(BuyKeys[i]) && _cards[i].Interactable) Buy(i);
      if (Input.GetKeyDown(KeyCode.D)) Reroll();
      if (Input.GetKeyDown(KeyCode.F)) BuyXp();
      if (Input.GetKeyDown(KeyCode.Space) && _ready.Interactable) Ready();
      // Tab shows or hides the players list.
      if (Input.GetKeyDown(KeyCode.Tab)) _players.gameObject.SetActive(!_players.gameObject.activeSelf);
    }
  }
}
