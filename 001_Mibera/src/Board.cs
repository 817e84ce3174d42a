using System.Collections.Generic;
using Evolve.Sim;
using UnityEngine;

namespace Mibera
{
    /// <summary>Plateau d'ardoise sur plan unique + cases en un seul maillage batché.
    /// Le sol reçoit ses ombres : la scène doit lire comme un cadre posé dessus.</summary>
    public sealed class Board : MonoBehaviour
    {
        public const float Cell = 1.2f;          // col à +0,6 par rangée impaire
        const float RowStep = Cell * 0.8660254f; // √3/2 : rangées s'emboîtant

        // Miroir de Mibera.Server.Unit.CellToWorld : chaque simulation calcule le
        // même point, sans qu'une position voyage sur le réseau comme écart de jeu.
        public static Vector3 CellToWorld(int cell)
        {
            int col = Hex.Col(cell), row = Hex.Row(cell);
            // Odd rows shift half a cell right; 3.9 centres the 7 columns: column 0 of row 0 sits
            // at -3.9, column 6 of row 1 at 4.5.
            float x = (col + 0.5f * (row & 1)) * Cell - 3.9f;
            // Row 3.5 is the centre line, so row 0 is at z = 3.5 * 1.039 ≈ 3.64 and row 7 mirrors
            // it at -3.64.
            float z = (3.5f - row) * RowStep;
            return new Vector3(x, 0f, z);
        }

        /// <summary>Le sol déborde du cadre vrai pour donner un socle à l'image.</summary>
        public static Vector3 HalfExtents => new Vector3(4.32f, 0, 4.052999f);

        public static Board Create(Transform parent)
        {
            var go = new GameObject("Plateau");
            go.transform.SetParent(parent, false);
            var board = go.AddComponent<Board>();
            board.BuildGround();
            board.BuildGrid();
            return board;
        }

        void BuildGround()
        {
            var go = new GameObject("Sol");
            go.transform.SetParent(transform, false);

            var mesh = new Mesh { name = "Sol" };
            // A 16 by 13 plane, far wider than the cells, so the ground fills the frame around the
            // board.
            mesh.vertices = new[]
            {
                new Vector3(-8, 0, -6.5f), new Vector3(8, 0, -6.5f),
                new Vector3(-8, 0, 6.5f), new Vector3(8, 0, 6.5f),
            };
            // Texture de bruit larvée : en UV 0..1 elle tasserait un marbrure en un seul plan.
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // Winding 0-2-1 and 1-2-3 faces upward, matching the up normals; reversed, the plane
            // would be culled from above.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Resources.Load<Material>("Materials/Ground");
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        void BuildGrid()
        {
            var go = new GameObject("Cases");
            go.transform.SetParent(transform, false);

            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var mesh = new Mesh { name = "Cases" };

            // 56 cells: 8 rows of 7, the same range the team-1 mirror in BattleDirector assumes.
            for (int cell = 0; cell < Hex.CellCount; cell++)
            {
                var c = CellToWorld(cell) + Vector3.up * 0.012f; // juste au-dessus du sol
                var col = Hex.Row(cell) >= Hex.RowsPerSide // terrain allié plus lisible
                    ? new Color(1f, 0.97f, 0.85f, 0.22f)
                    : new Color(1f, 0.9f, 0.9f, 0.12f);
                for (int i = 0; i < 6; i++)
                {
                    // Corners at 30° + 60°·i give a pointy-top hexagon, matching rows nested by
                    // √3/2.
                    float a0 = Mathf.Deg2Rad * (60 * i + 30), a1 = Mathf.Deg2Rad * (60 * (i + 1) + 30);
                    var o0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                    var o1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    int b = verts.Count;
                    // The ring is 0.035 thick between radius 0.616 and 0.651, close to half of
                    // 1.2, so neighbouring outlines nearly touch.
                    verts.Add(c + o0 * 0.6512512f); // bord extérieur
                    verts.Add(c + o1 * 0.6512512f);
                    verts.Add(c + o0 * 0.6162512f); // bord intérieur
                    verts.Add(c + o1 * 0.6162512f);
                    // All vertices share one UV at the texture centre so the colour comes from
                    // vertex colours alone.
                    for (int k = 0; k < 4; k++) { colors.Add(col); uvs.Add(new Vector2(0.5f, 0.5f)); }
                    tris.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                }
            }

            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Resources.Load<Material>("Materials/FxAlpha");
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}
