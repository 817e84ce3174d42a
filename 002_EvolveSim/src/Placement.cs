/*
 * A value type pairing a unit id with the board column and row it sits on.
 */
namespace Evolve.Sim;

/// Disposition d'une unité sur l'échiquier.
public struct Placement
{
    public int UnitId;
    public int Col;
    public int Row;

    public Placement(int unitId, int col, int row)
    {
        UnitId = unitId;
        Col = col;
        Row = row;
    }
}
