using System.Collections;
using System.Collections.Generic;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client;

/// <summary>
/// The best three heroes on a literal podium, rendered to a texture shown in a UI
/// slot. Everything lives in its own studio well below the game scene, so nothing
/// of the arena ever shows in the shot.
/// </summary>
public sealed class Podium : MonoBehaviour
{
    /// <summary>
    /// Sixty metres under the arena's origin, so the camera's 30 m far plane and narrow lens never
    /// reach the game scene.
    /// </summary>
    private static readonly Vector3 Origin = new(0f, -60f, 0f);
    private const float Radius = 0.82f;

    // Plinth tones per place: gold, silver, bronze, emerald, slate.
    private static readonly string[][] Tones =
    {
        new[] { "#fff4c0", "#ffc531", "#b8730c" },
        new[] { "#ffffff", "#c9d4e6", "#7f8fae" },
        new[] { "#ffe8cc", "#e39a5a", "#9a5524" },
        new[] { "#d6f7c4", "#5cc46a", "#2a7a3a" },
        new[] { "#dfe6f2", "#8392ad", "#4a5670" },
    };

    /// <summary>
    /// Indexed by rank among the top three: 0 is the winner in the centre, 1 stands left and 2
    /// stands right.
    /// </summary>
    private static readonly float[] SlotX = { 0f, -1.95f, 1.95f };
    /// <summary>
    /// Plinth heights by rank, so the winner's plinth is the tallest; the engraving height on the
    /// winner's plinth reads SlotH[0].
    /// </summary>
    private static readonly float[] SlotH = { 0.95f, 0.64f, 0.42f };

    private RenderTexture _rt;
    private Camera _cam;
    private int _place;
    private readonly List<UnitView> _heroes = new();
    private float _t;
    // Meshes and materials made for this studio alone, released with it.
    private readonly List<Object> _made = new();

    public static Podium Show(RectTransform slot, IList<UnitDto> best, int place)
    {
        var root = new GameObject("Podium");
        root.transform.position = Origin;
        var p = root.AddComponent<Podium>();
        p._place = place;
        p.Build(slot, best);
        // The studio goes with the slot (OnDestroy on the slot, tied by a tiny link).
        slot.gameObject.AddComponent<Link>().Root = root;
        return p;
    }

    /// <summary>
    /// Builds the backdrop, the halo, the plinths with their heroes, and the camera
    /// that renders the set into the slot.
    /// </summary>
    private void Build(RectTransform slot, IList<UnitDto> best)
    {
        // A place outside 1..5 is clamped, so 0 or a negative place takes the gold row and 7 takes
        // slate; the engraving still shows "?" for a place of 0 or less.
        var tone = Tones[Mathf.Clamp(_place, 1, 5) - 1];
        var rim = Ui.Hex(tone[0]);
        var face = Ui.Hex(tone[1]);
        var edge = Ui.Hex(tone[2]);
        var shader = Shader.Find("Mibera/Hero");
        Solid("Studio", Cyclorama(), shader, Color.Lerp(Ui.Plum, Ui.PlumLight, 0.55f), Color.Lerp(Ui.PlumLight, face, 0.25f));

        var halo = Fx.Quad("Halo");
        halo.transform.SetParent(transform, false);
        halo.transform.localPosition = new Vector3(0f, 1.6f, 2.2f);
        halo.transform.localScale = new Vector3(8.5f, 5.5f, 1f);
        var glow = new Material(Resources.Load<Material>("Materials/FxAdd"));
        glow.SetTexture("_BaseMap", Fx.TexSoft);
        glow.SetColor("_BaseColor", new Color(face.r, face.g, face.b, 0.35f));
        glow.SetFloat("_Intensity", 1f);
        halo.GetComponent<MeshRenderer>().sharedMaterial = glow;
        _made.Add(glow);

        // Fewer than three entries simply leave fewer plinths; an empty list gives only the
        // studio, the halo and the camera.
        var count = Mathf.Min(3, best.Count);
        for (var i = 0; i < count; i++)
        {
            var plinth = Solid("Socle" + i, Prism(Radius, SlotH[i], 6, 0.06f), shader,
                i == 0 ? face : Color.Lerp(face, edge, 0.25f), rim);
            // The winner stands in front, no.2 and no.3 a step behind.
            plinth.transform.localPosition = new Vector3(SlotX[i], 0f, i == 0 ? 0f : 0.35f);
            if (i == 0)
            {
                // The place engraved on the winner's own plinth.
                Engrave(plinth.transform, _place > 0 ? _place.ToString() : "?", edge, rim);
            }

            var dto = best[i];
            var prefab = Models.Prefab(dto.creature, dto.branch, dto.awakened);
            if (prefab == null) { continue; }   // no rig on disk: the plinth stands empty
            var view = UnitView.Spawn(prefab, transform, 0, rim);
            view.Id = dto.id;
            view.HeroId = dto.creature;
            view.Element = BattleDirector.OriginColor(Catalog.Get(dto.creature).Origin);
            var stand = plinth.transform.position + Vector3.up * SlotH[i];
            // Facing the camera, the side slots turned a little off it.
            const float FaceCamera = 180f;
            const float SpinOff = 24f;
            // The left slot turns -24 degrees and the right slot +24, so both side heroes angle
            // toward the centre.
            var yaw = FaceCamera + (i == 1 ? -SpinOff : i == 2 ? SpinOff : 0f);
            // Spawned 3.2 m above the stand; Arrive hides the hero and then drops it onto its
            // plinth.
            view.Place(stand + Vector3.up * 3.2f, yaw);
            view.SetSize(Models.Scale(dto.stars, dto.awakened) * 0.92f, true);
            _heroes.Add(view);
            // Heroes arrive in sequence, the winner last.
            StartCoroutine(Arrive(view, stand, 0.25f + (count - 1 - i) * 0.38f, i));
        }

        // The texture tracks the slot at the canvas scale, capped for memory.
        var canvas = slot.GetComponentInParent<Canvas>();
        var px = canvas != null ? canvas.scaleFactor : 1f;
        // The width is clamped to 256..2048 and the height to 128..1024, so a collapsed slot still
        // gets a usable texture. For example, a 600x300 slot at scale 1.5 gives 900x450.
        var width = Mathf.Clamp(Mathf.RoundToInt(slot.rect.width * px), 256, 2048);
        var height = Mathf.Clamp(Mathf.RoundToInt(slot.rect.height * px), 128, 1024);
        // The Low tier renders without MSAA, and the other tiers use 4x.
        _rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Podium", antiAliasing = Quality.Current == Quality.Tier.Low ? 1 : 4 };

        var camGo = new GameObject("CameraPodium");
        camGo.transform.SetParent(transform, false);
        _cam = camGo.AddComponent<Camera>();
        _cam.targetTexture = _rt;
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = Ui.Plum;
        // A narrow lens: the whole rostrum in frame, not a portrait.
        _cam.fieldOfView = 26f;
        _cam.nearClipPlane = 0.3f;
        _cam.farClipPlane = 30f;
        // A negative depth renders this camera early; its output reaches the screen only through
        // the RawImage.
        _cam.depth = -5f;

        // Rounded frame over the viewport.
        var image = slot.gameObject.AddComponent<Image>();
        image.sprite = Ui.Round();
        image.type = Image.Type.Sliced;
        // The rounded sprite clips the shot. Only the mask shape is used, so the frame graphic is
        // never drawn.
        slot.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var shot = Ui.Node(slot, "Image");
        Ui.Fill(shot, 0f);
        var raw = shot.gameObject.AddComponent<RawImage>();
        raw.texture = _rt;
        raw.raycastTarget = false;

        // Positions the camera once straight away, so the first rendered frame is already framed
        // before Update runs.
        PlaceCamera(0f);
    }

    private IEnumerator Arrive(UnitView v, Vector3 stand, float delay, int slot)
    {
        // Hidden until its turn, then dropped onto the plinth.
        v.gameObject.SetActive(false);
        yield return new WaitForSeconds(delay);
        v.gameObject.SetActive(true);
        v.Appear(0f);
        v.Drop(stand);

        yield return new WaitForSeconds(0.5f);
        Fx.Ring(stand + Vector3.up * 0.03f, 1.7f, Ui.Gold, 0.4f);
        if (slot == 0 && _place == 1)
        {
            for (var k = 0; k < 3; k++)
            {
                Fx.Impact(stand + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 2.4f, 0.4f), Vector3.up, Ui.Gold, 1.2f);
            }
        }

        yield return new WaitForSeconds(0.35f + slot * 0.12f);

        // Only places 1 to 3 get a looping cheer; any other place leaves the hero standing once it
        // has landed.
        var clip = _place == 1 ? "victory" : _place == 2 ? "victory_2" : _place == 3 ? "victory_3" : null;

        // The v != null check ends the loop once the hero is destroyed with the studio.
        while (clip != null && v != null)
        {
            v.Cheer(clip);
            if (_place == 1 && slot == 0)
            {
                Fx.Impact(stand + Vector3.up * 2.6f, Vector3.up, Ui.Gold, 0.9f);
            }
            // The cheer repeats every 4.2 s for as long as the podium lives.
            yield return new WaitForSeconds(4.2f);
        }
    }

    private void Update()
    {
        _t += Time.deltaTime;
        PlaceCamera(_t);
    }

    /// <summary>A slow sway around the figures so they never stand dead.</summary>
    private void PlaceCamera(float t)
    {
        if (_cam == null) { return; }
        // A sway of ±3.5 degrees with a period of about 14 s (2π / 0.45).
        var yaw = Mathf.Sin(t * 0.45f) * 3.5f;
        var target = transform.position + new Vector3(0f, 1.42f, 0.2f);
        var rot = Quaternion.Euler(7f, yaw, 0f);
        // The camera sits 7.6 m back along the tilted view line, looking down 7 degrees at a point
        // 1.42 m up.
        _cam.transform.position = target - rot * Vector3.forward * 7.6f;
        _cam.transform.rotation = rot;
    }

    private void OnDestroy()
    {
        // Detaching the target first keeps the camera from rendering into a released texture.
        if (_cam != null) { _cam.targetTexture = null; }
        if (_rt != null) { _rt.Release(); Destroy(_rt); }
        foreach (var o in _made) { Destroy(o); }
    }

    private GameObject Solid(string name, Mesh mesh, Shader shader, Color color, Color rim)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var mat = new Material(shader);
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_RimColor", rim);
        mat.SetFloat("_RimStrength", 0.55f);
        mr.sharedMaterial = mat;
        _made.Add(mesh);
        _made.Add(mat);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;
        return go;
    }

    /// <summary>
    /// The place written on the plate's front facet, the way a trophy base reads,
    /// with a dark undercut behind the strokes so they survive a flat render.
    /// </summary>
    private static void Engrave(Transform plinth, string text, Color face, Color shadow)
    {
        // The apothem is the distance to a flat facet: 0.82 * cos 30° ≈ 0.71 m. Pi/6 matches the
        // half-step offset that Prism uses for six sides.
        var front = Radius * Mathf.Cos(0.5235988f);   // flat facet, 30 degrees of apothem
        const float Depth = 0.01f;
        foreach (var (name, offset, ink) in new[]
        {
            // The undercut sits a step right and down, behind the ink.
            ("OmbreNumero", new Vector3(0.025f, -0.025f, -front - Depth), new Color(shadow.r, shadow.g, shadow.b, 0.85f)),
            ("Numero", new Vector3(0f, 0f, -front - Depth - 0.004f), face),
        })
        {
            var go = new GameObject(name);
            go.transform.SetParent(plinth, false);
            // Both layers are centred at about half the winner's plinth height.
            go.transform.localPosition = new Vector3(offset.x, SlotH[0] * 0.48f + offset.y, offset.z);
            var tm = go.AddComponent<TextMesh>();
            tm.font = Loc.DisplayFont();
            tm.text = text;
            tm.fontSize = 96;
            tm.characterSize = 0.06f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = ink;
            var mr = go.GetComponent<MeshRenderer>();
            // Without a font, the renderer keeps whatever material TextMesh gave it.
            mr.sharedMaterial = tm.font != null ? tm.font.material : mr.sharedMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>The studio's floor-to-backdrop sweep, flat shaded.</summary>
    private static Mesh Cyclorama()
    {
        // A floor piece, a curved wall rising from it, and a closing strip up to 9 m.
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<int>();
        var rows = new List<(Vector3, Vector3)>
        {
            (new Vector3(0f, 0f, -5f), Vector3.up),
            (new Vector3(0f, 0f, 1.6f), Vector3.up),
        };
        for (var i = 1; i <= 10; i++)
        {
            // Ten steps over a quarter circle of radius 2.4 m. The wall rises from z=1.6 to y=2.4,
            // z=4, and the normals turn from up toward the camera.
            var a = i / 10f * Mathf.PI * 0.5f;
            rows.Add((new Vector3(0f, 2.4f - Mathf.Cos(a) * 2.4f, 1.6f + Mathf.Sin(a) * 2.4f),
                new Vector3(0f, Mathf.Cos(a), -Mathf.Sin(a))));
        }
        // The closing strip reaches y=9 at the same z=4, making a vertical wall.
        rows.Add((new Vector3(0f, 9f, 4f), Vector3.back));
        foreach (var (c, normal) in rows)
        {
            v.Add(new Vector3(-9f, c.y, c.z)); n.Add(normal);
            v.Add(new Vector3(9f, c.y, c.z)); n.Add(normal);
        }
        for (var i = 0; i < rows.Count - 1; i++)
        {
            var b = i * 2;
            // Each pair of consecutive rows forms an 18 m wide quad. The winding faces the camera
            // side, so the backdrop is seen from the front.
            t.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
        }
        var m = new Mesh { name = "Studio" };
        m.SetVertices(v);
        m.SetNormals(n);
        m.SetTriangles(t, 0);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>A hexagonal prism with a small bevel at the rim, built flat-shaded.</summary>
    private static Mesh Prism(float r, float h, int sides, float bevel = 0f)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tris = new List<int>();
        Vector3 P(float rad, float y, int k)
        {
            // The half-step offset of pi/sides puts a flat facet, not a corner, facing ±z.
            var a = k % sides * Mathf.PI * 2f / sides + Mathf.PI / sides;
            return new Vector3(Mathf.Sin(a) * rad, y, Mathf.Cos(a) * rad);
        }
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var n = Vector3.Cross(b - a, c - a).normalized;
            var i0 = verts.Count;
            verts.AddRange(new[] { a, b, c, d });
            for (var i = 0; i < 4; i++) { normals.Add(n); }
            tris.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
        }

        // The sides stop below the top by the bevel height. The bevel band then slants inward to r
        // - bevel, so a bevel of 0 gives plain straight sides.
        var top = h - bevel;
        for (var k = 0; k < sides; k++)
        {
            Quad(P(r, 0, k + 1), P(r, top, k + 1), P(r, top, k), P(r, 0, k));
            if (bevel > 0)
            {
                Quad(P(r, top, k + 1), P(r - bevel, h, k + 1), P(r - bevel, h, k), P(r, top, k));
            }
        }
        var c0 = verts.Count;
        verts.Add(new Vector3(0, h, 0));
        normals.Add(Vector3.up);
        for (var k = 0; k < sides; k++)
        {
            verts.Add(P(r - bevel, h, k));
            normals.Add(Vector3.up);
        }
        for (var k = 0; k < sides; k++)
        {
            // A fan from the centre vertex. The modulo wraps the last triangle back to the first
            // rim vertex.
            tris.AddRange(new[] { c0, c0 + 1 + k, c0 + 1 + (k + 1) % sides });
        }

        var m = new Mesh { name = "Prisme" };
        m.SetVertices(verts);
        m.SetNormals(normals);
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// Placed on the UI slot, so destroying the slot tears down the whole studio, including the
    /// render texture through Podium.OnDestroy.
    /// </summary>
    private sealed class Link : MonoBehaviour
    {
        public GameObject Root;
        private void OnDestroy()
        {
            if (Root != null) { Destroy(Root); }
        }
    }
}
