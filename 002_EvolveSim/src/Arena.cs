namespace Evolve.Sim;

/// Aire de combat d'un joueur : sa moitié de l'échiquier, 4 rangées de 7.
public static class Arena
{
    public const int Cols = Hex.Cols;
    public const int Rows = Hex.RowsPerSide;
}
