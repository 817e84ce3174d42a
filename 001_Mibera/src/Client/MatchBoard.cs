using System;
using System.Collections;
using System.Collections.Generic;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mibera.Client
{
    // The preparation screen: the player's own units on the board and on the
    // bench, kept in step with every state the server sends, and the dragging
    // that moves them between cells and slots or sells them over the shop.
    //
    // Every cell and every bench slot has its own world position (CellPos,
    // BenchPos). The cell or slot a dragged unit counts toward comes from the
    // nearest pad (Target), and a marker shows it while you drag.
    public sealed class MatchBoard : MonoBehaviour
    {
        /// <summary>
        /// Slot 4 sits at x = 0, so the nine slots run from x = -4.08 (slot 0) to x = 4.08 (slot 8)
        /// and are centred on the board.
        /// </summary>
        const float BenchStep = 1.02f; // slot spacing on the bench row

        // How close, in screen pixels, the cursor has to be to a unit to pick it up.
        const float PickRadiusPx = 70f;

        readonly Dictionary<int, UnitView> _views = new Dictionary<int, UnitView>();
        readonly Dictionary<int, UnitDto> _units = new Dictionary<int, UnitDto>();
        /// <summary>
        /// These three maps are keyed by unit id. Sync removes an id from all three together.
        /// _homes is where a dragged unit returns to and decides whether a unit can be dragged at
        /// all.
        /// </summary>
        readonly Dictionary<int, Vector3> _homes = new Dictionary<int, Vector3>();

        // The GameApp wires these so the board can ask about itself without a
        // compile-time dependency in both directions.
        public Func<bool> CanInteract;
        public Func<Vector2, bool> OverShop; // cursor is over the shop, for selling
        public Action<bool> OnSellHover;
        public Action<UnitDto> OnSelect;
        public Action<object> OnAct;

        // The merge animation: the newcomer grows out of the place of the unit
        // it replaces.
        const float EvolveTime = 0.75f;

        GameApp _app;
        Transform _pads;
        Transform _marker;
        MeshRenderer _markerRenderer;

        UnitView _drag;
        Vector2 _dragStart;
        bool _dragMoved;

        public static MatchBoard Create(GameApp app)
        {
            var go = new GameObject("Preparation");
            go.transform.SetParent(app.transform, false);
            var b = go.AddComponent<MatchBoard>();
            b._app = app;
            b.BuildPads();
            b.BuildMarker();
            go.SetActive(false);
            return b;
        }

        // World position of a board cell / a bench slot. The board's rows start
        // at hex row 4; the bench is a strip 1.45m beyond hex row 7.
        public static Vector3 CellPos(int col, int row)
        {
            // Board row 0 is hex row 4, so rows 0 to 3 cover hex rows 4 to 7.
            return Board.CellToWorld(Hex.Index(col, row + 4));
        }

        public static Vector3 BenchPos(int slot)
        {
            float z = Board.CellToWorld(Hex.Index(0, 7)).z - 1.45f;
            return new Vector3((slot - 4) * BenchStep, 0f, z);
        }

        public void Show(bool on)
        {
            gameObject.SetActive(on);
            foreach (var kv in _views)
            {
                if (kv.Value != null) kv.Value.gameObject.SetActive(on);
            }
            // A hidden board must not keep a unit lifted, so the drag ends where the unit is.
            if (!on) EndDrag(snapBack: false);
            // A replaced body whose Morph stops with the board would stay under it, frozen.
            if (!on)
                foreach (var v in GetComponentsInChildren<UnitView>(true))
                    if (!_views.ContainsValue(v)) UnityEngine.Object.Destroy(v.gameObject);
        }

        // Called with every state while we are in preparation. A unit that is
        // new this state is spawned; one that is gone this state vanishes with
        // a poof at its position.
        public void Sync(StateDto s)
        {
            var live = new HashSet<int>();

            foreach (var slot in s.me.board)
            {
                Place(slot.unit, CellPos(slot.col, slot.row), live, bench: false);
            }
            for (int i = 0; i < s.me.bench.Count; i++)
            {
                if (s.me.bench[i] == null) continue;
                Place(s.me.bench[i], BenchPos(i), live, bench: true);
            }

            var gone = new List<int>();
            // Ids are collected first because a dictionary cannot be changed while its keys are
            // being enumerated.
            foreach (var id in _views.Keys) if (!live.Contains(id)) gone.Add(id);
            foreach (var id in gone)
            {
                var v = _views[id];
                if (v != null)
                {
                    Fx.Poof(v.Chest, v.Element);
                    _app.Hud.Untrack(v);
                    UnityEngine.Object.Destroy(v.gameObject);
                }
                _views.Remove(id);
                _units.Remove(id);
                _homes.Remove(id);
            }
        }

        void Place(UnitDto u, Vector3 pos, HashSet<int> seen, bool bench)
        {
            seen.Add(u.id);

            // was is null for an id not seen before. The condition below then counts it as new and
            // spawns it without a morph.
            _units.TryGetValue(u.id, out var was);
            float size = Models.Scale(u.stars, u.awakened) * (bench ? 0.78f : 1f);

            // A new body is spawned when there is no view, when the view was destroyed, or when
            // branch or awakened changed. A star change alone keeps the same body.
            if (!_views.TryGetValue(u.id, out var view) || view == null
                || was == null || was.branch != u.branch || was.awakened != u.awakened)
            {
                // A unit whose kind changed under the same id is replaced by a
                // new body: the old one morphs away while the new one grows.
                bool wasUnit = view != null && was != null;
                if (wasUnit)
                {
                    // The old body is about to be replaced, so it stops being the drag target.
                    if (view == _drag) EndDrag(snapBack: false);
                    _app.Hud.Untrack(view);
                    StartCoroutine(Morph(view, u.awakened));
                }
                else if (view != null)
                {
                    _app.Hud.Untrack(view);
                    UnityEngine.Object.Destroy(view.gameObject);
                }

                var prefab = Models.Prefab(u.creature, u.branch, u.awakened);
                // With no prefab, nothing is stored for this id. The id is still in seen, though,
                // so the next Sync will not poof it.
                if (prefab == null) return;

                view = UnitView.Spawn(prefab, transform, 0, new Color(0.62f, 0.85f, 1f));
                var def = Catalog.Get(u.creature);
                view.Id = u.id;
                view.HeroId = u.creature;
                view.Mine = true;
                view.Element = BattleDirector.OriginColor(def.Origin);
                view.MaxHp = view.Hp = 1;
                view.MaxMana = def.MaxMana;
                view.Mana = 0;
                view.Place(pos, 0f);
                view.SetSize(size, true);
                // A replacement grows over EvolveTime so it keeps pace with the old body's burst
                // in Morph. A fresh unit appears almost at once.
                view.Appear(wasUnit ? EvolveTime : 0.02f,
                    wasUnit && u.awakened ? "awaken" : "spawn");
                _views[u.id] = view;
                _app.Hud.Track(view);
            }
            else if ((view.Goal - pos).sqrMagnitude > 1e-4f && view != _drag)
            {
                view.MoveTo(pos, 0.24f);
            }

            // A merge means the unit grew: pop it out rather than letting it
            // snap up silently.
            if (was != null && u.stars > was.stars)
            {
                Fx.Ring(new Vector3(pos.x, 0.04f, pos.z), 2.2f, new Color(1f, 0.82f, 0.3f), 0.45f);
                Fx.Impact(pos + Vector3.up * 0.6f, Vector3.up, new Color(1f, 0.85f, 0.4f), 1f);
                view.PowerUp(0.45f);
                _app.Rig.Shake(0.18f);
            }

            view.ShowBar = !bench;
            view.Stars = u.stars;
            // A null item list becomes an empty list so the view never receives null.
            view.Items = u.items ?? new List<int>();
            view.SetSize(size, false);

            _units[u.id] = u;
            _homes[u.id] = pos;
        }

        // The transformation around a kind change: the old body gathers its
        // element and bursts after EvolveTime.
        IEnumerator Morph(UnitView old, bool awaken)
        {
            // Position and colour are read now, because the body may be destroyed during the wait
            // (for example by Clear). The null check below covers that case.
            var pos = old.transform.position;
            var c = old.Element;
            old.PowerUp(EvolveTime);
            Fx.Gather(old.Chest, c, EvolveTime);
            yield return new WaitForSeconds(EvolveTime);
            if (old != null)
            {
                Fx.GroundSlam(pos, awaken ? 0.9f : 0.6f, c);
                Fx.Ring(new Vector3(pos.x, 0.04f, pos.z), awaken ? 3f : 2.2f,
                    awaken ? new Color(1f, 0.82f, 0.3f) : c, 0.5f);
                Fx.Impact(old.Chest, Vector3.up, Color.Lerp(c, Color.white, 0.5f),
                    awaken ? 1.6f : 1.1f);
                _app.Rig.Shake(awaken ? 0.3f : 0.18f);
                UnityEngine.Object.Destroy(old.gameObject);
            }
        }

        public void Clear()
        {
            EndDrag(snapBack: false);
            foreach (var kv in _views) if (kv.Value != null)
                {
                    _app.Hud.Untrack(kv.Value);
                    UnityEngine.Object.Destroy(kv.Value.gameObject);
                }
            _views.Clear();
            _units.Clear();
            _homes.Clear();
        }

        // --- Dragging --------------------------------------------------------

        void Update()
        {
            if (CanInteract == null || !CanInteract())
            {
                EndDrag(snapBack: false);
                return;
            }

            // Drags are handled in three phases, each once per frame: press, hold and release.
            var mouse = (Vector2)Input.mousePosition;

            if (Input.GetMouseButtonDown(0) && !OverUi(mouse))
            {
                // A pick on top of any UI element is ignored, so clicks on the shop or HUD never
                // grab a unit.
                _drag = Pick(mouse);
                // A unit with no grid position has nothing to drag against and
                // nowhere to send; treat the click as empty air.
                if (_drag != null && !_homes.ContainsKey(_drag.Id)) _drag = null;
                _dragStart = mouse;
                _dragMoved = false;
                if (_drag == null) OnSelect?.Invoke(null);
            }

            if (_drag != null && Input.GetMouseButton(0))
            {
                // The cursor must move more than 8 pixels before the press counts as a drag. A
                // smaller movement is a click, and a click selects the unit on release.
                if (!_dragMoved && (mouse - _dragStart).magnitude > 8f)
                {
                    _dragMoved = true;
                    _drag.Lift();
                }
                if (_dragMoved && Ground(mouse, out var g))
                {
                    _drag.Carry(g + Vector3.up * 0.55f);
                    bool sell = OverShop != null && OverShop(mouse);
                    OnSellHover?.Invoke(sell);
                    // While over the shop no landing cell is shown, because the drop will sell the
                    // unit.
                    var target = sell ? (Vector3?)null : Target(g, out _, out _, out _);
                    ShowMarker(target);
                }
            }

            if (_drag != null && Input.GetMouseButtonUp(0))
            {
                var u = _drag;
                // The dto is fetched before EndDrag, while the id is still known. It may be null
                // if the unit's data has already gone.
                _units.TryGetValue(u.Id, out var dto);
                bool moved = _dragMoved;

                Vector3? target = null;
                bool bench = false;
                int col = -1, row = -1;
                bool sell = OverShop != null && OverShop(mouse);
                if (moved && !sell && Ground(mouse, out var g)) target = Target(g, out bench, out col, out row);

                if (moved && target.HasValue)
                {
                    // _drag is cleared so that EndDrag below does not send the unit back home. It
                    // stays at the pad until the next Sync confirms or moves it.
                    u.Drop(target.Value);
                    _drag = null;
                }

                EndDrag(snapBack: true);

                if (dto == null) return;
                if (!moved) { OnSelect?.Invoke(dto); return; }

                if (sell)
                {
                    OnAct?.Invoke(new { cmd = "sell", unit = dto.id });
                    return;
                }
                if (target.HasValue)
                {
                    // For the bench, Target puts the slot index in col.
                    if (bench) OnAct?.Invoke(new { cmd = "toBench", unit = dto.id, slot = col });
                    else OnAct?.Invoke(new { cmd = "toBoard", unit = dto.id, col, row });
                }
            }
        }

        void EndDrag(bool snapBack)
        {
            // A unit that was lifted is dropped back home. A unit that was only pressed eases back
            // home.
            if (_drag != null && _homes.TryGetValue(_drag.Id, out var home))
            {
                if (_dragMoved) _drag.Drop(home);
                else _drag.MoveTo(home, 0.18f);
            }
            _drag = null;
            _dragMoved = false;
            OnSellHover?.Invoke(false);
            ShowMarker(null);
        }

        // Nearest unit to the cursor, by what is actually on screen. A unit is
        // a low model, so measuring against its feet makes you have to grab the
        // ground instead.
        UnitView Pick(Vector2 mouse)
        {
            var cam = _app.Rig.Cam;
            // The pick radius is scaled to screen height. For example, 70 pixels at 1080 rows
            // becomes 140 at 2160.
            float scale = Screen.height / 1080f;
            UnitView best = null;
            float bestD = PickRadiusPx * scale;
            foreach (var kv in _views)
            {
                var v = kv.Value;
                if (v == null) continue;
                // The check point is raised by the unit's own height scale, so bigger units are
                // grabbed higher up.
                var at = cam.WorldToScreenPoint(v.transform.position + Vector3.up * 0.55f *
                    v.transform.localScale.y);
                float d = Vector2.Distance(mouse, at);
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        // Where the cursor's ray meets the ground plane (y = 0).
        bool Ground(Vector2 mouse, out Vector3 hit)
        {
            var ray = _app.Rig.Cam.ScreenPointToRay(mouse);
            hit = default;
            // A ray nearly parallel to the ground never meets it.
            if (Mathf.Abs(ray.direction.y) < 1e-4f) return false;
            float t = -ray.origin.y / ray.direction.y;
            // A negative t means the plane is behind the camera.
            if (t < 0f) return false;
            hit = ray.origin + ray.direction * t;
            return true;
        }

        // Which cell or bench slot the cursor is nearest to, or null when it is
        // out of reach of all of them. This returns the pad's own world position.
        Vector3? Target(Vector3 g, out bool bench, out int col, out int row)
        {
            bench = false;
            col = row = -1;
            // This is the reach limit. A cursor that is not closer than this to any pad gets no
            // target.
            float best = 0.90000004f;
            Vector3? hit = null;
            for (int r = 0; r < Arena.Rows; r++)
            {
                for (int c = 0; c < Arena.Cols; c++)
                {
                    var p = CellPos(c, r);
                    float d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(g.x, g.z));
                    // Cells are checked before bench slots. The bench wins only when a slot is
                    // strictly closer than the best cell.
                    if (d < best) { best = d; hit = p; bench = false; col = c; row = r; }
                }
            }
            // Nine slots, the same count BuildPads draws.
            for (int i = 0; i < Match.BenchSize; i++)
            {
                var p = BenchPos(i);
                float d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(g.x, g.z));
                if (d < best) { best = d; hit = p; bench = true; col = i; row = 0; }
            }
            return hit;
        }

        static bool OverUi(Vector2 mouse)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return false;
            var data = new UnityEngine.EventSystems.PointerEventData(es) { position = mouse };
            var hits = new List<UnityEngine.EventSystems.RaycastResult>();
            es.RaycastAll(data, hits);
            return hits.Count > 0;
        }

        // --- Where a unit can go ----------------------------------------------

        // One translucent slab per bench slot, all in a single mesh: a bench
        // tile is not a model, it is a place.
        void BuildPads()
        {
            _pads = new GameObject("Banc").transform;
            _pads.SetParent(transform, false);

            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            for (int i = 0; i < Match.BenchSize; i++)
            {
                var p = BenchPos(i) + Vector3.up * 0.015f;
                // This is the half-width of a pad. At 0.8976 wide a pad is just under the 1.02
                // spacing, leaving a 0.1224 gap between neighbours.
                const float s = 0.4488f;
                verts.Add(p + new Vector3(-s, 0, -s));
                verts.Add(p + new Vector3(s, 0, -s));
                verts.Add(p + new Vector3(-s, 0, s));
                verts.Add(p + new Vector3(s, 0, s));
                uvs.Add(new Vector2(0, 0));
                uvs.Add(new Vector2(1, 0));
                uvs.Add(new Vector2(0, 1));
                uvs.Add(new Vector2(1, 1));
                int v = colors.Count;
                for (int k = 0; k < 4; k++) colors.Add(new Color(0.12f, 0.08f, 0.16f, 0.55f));
                // This winding makes the quads face upward toward the camera.
                tris.AddRange(new[] { v + 0, v + 2, v + 1, v + 1, v + 2, v + 3 });
            }

            var mesh = new Mesh { name = "Banc" };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            _pads.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = _pads.gameObject.AddComponent<MeshRenderer>();
            var mat = new Material(Resources.Load<Material>("Materials/FxAlpha"));
            mat.SetTexture("_BaseMap", Ui.Round().texture);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        // The target ring: a translucent disc that tells you where the dragged
        // unit will land.
        void BuildMarker()
        {
            var go = Fx.Quad("Cible");
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = Vector3.one * 1.2f * 1.05f;
            _markerRenderer = go.GetComponent<MeshRenderer>();
            var mat = new Material(Resources.Load<Material>("Materials/FxAdd"));
            mat.SetTexture("_BaseMap", Fx.TexRing);
            mat.SetColor("_BaseColor", new Color(1f, 0.85f, 0.35f, 0.9f));
            mat.SetFloat("_Intensity", 1.6f);
            _markerRenderer.sharedMaterial = mat;
            _markerRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _marker = go.transform;
            go.SetActive(false);
        }

        void ShowMarker(Vector3? at)
        {
            if (_marker == null) return;
            _marker.gameObject.SetActive(at.HasValue);
            // The marker is lifted above the pads (0.015) so it draws on top of them instead of
            // flickering against them.
            if (at.HasValue) _marker.position = at.Value + Vector3.up * 0.03f;
        }
    }
}
