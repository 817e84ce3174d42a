/*
 * Models the board as a 7×8 grid of offset hex cells indexed row-major as col + row × 7, so cells
 * run 0–55. Odd rows sit shifted, so the neighbor offsets depend on row parity.
 */
using System;

namespace Evolve.Sim;

/// Géométrie de l'échiquier en nids d'abeille : 56 cases, 4 rangées de 7 de chaque côté.
public static class Hex
{
    public const int Cols = 7;
    public const int Rows = 8;
    public const int CellCount = Cols * Rows;
    public const int RowsPerSide = 4;

    // Offsets (Δcol, Δrow) selon la parité de la rangée.
    private static readonly int[,] EvenDirs = { { 1, 0 }, { 0, -1 }, { -1, -1 }, { -1, 0 }, { -1, 1 }, { 0, 1 } };
    private static readonly int[,] OddDirs = { { 1, 0 }, { 1, -1 }, { 0, -1 }, { -1, 0 }, { 0, 1 }, { 1, 1 } };

    public static int Index(int col, int row) => row * Cols + col;
    public static int Col(int cell) => cell % Cols;
    public static int Row(int cell) => cell / Cols;
    public static bool InBounds(int col, int row) => col >= 0 && col < Cols && row >= 0 && row < Rows;

    /// Distance en cases : écart en coordonnées cubiques.
    public static int Distance(int a, int b)
    {
        int rowA = Row(a), rowB = Row(b);
        // Converts offset columns to axial q by subtracting floor(row/2). Example: cells 0 (0,0)
        // and 8 (1,1) give dq −1, dr −1, ds 2, so the distance is 2.
        int qA = Col(a) - (rowA - (rowA & 1)) / 2, qB = Col(b) - (rowB - (rowB & 1)) / 2;
        int dq = qA - qB, dr = rowA - rowB, ds = -dq - dr;
        return Math.Max(Math.Abs(dq), Math.Max(Math.Abs(ds), Math.Abs(dr)));
    }

    /// <summary>
    /// Writes up to six in-bound neighbor indices into buffer and returns the count, so the buffer
    /// needs length six. Corner cell 0 gets only 1 and 7.
    /// </summary>
    public static int Neighbors(int cell, int[] buffer)
    {
        int col = Col(cell), row = Row(cell), n = 0;
        var dirs = (row & 1) == 0 ? EvenDirs : OddDirs;
        for (int d = 0; d < 6; d++)
        {
            int c = col + dirs[d, 0], r = row + dirs[d, 1];
            if (InBounds(c, r))
                buffer[n++] = Index(c, r);
        }
        return n;
    }
}
