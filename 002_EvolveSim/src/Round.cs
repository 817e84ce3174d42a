using System.Collections.Generic;

namespace Evolve.Sim;

/// Un duel entre deux joueurs.
public sealed class Fight
{
    public int A;
    /// <summary>
    /// -1 when the fight has no side B.
    /// </summary>
    public int B = -1;
    public bool Ghost;
    public int Winner;
    public int DamageA, DamageB;
    /// null quand le combat n'a pas eu lieu.
    public CombatResult? Combat;
    public int LootGold;
    public readonly List<int> LootItems = new();
}

/// Résultat d'une ronde.
public sealed class RoundResult
{
    public readonly List<Fight> Fights = new();
    public readonly List<int> AwakenedUnitIds = new();

    /// Joueurs éliminés à cette ronde.
    public readonly List<int> Eliminated = new();

    public int Round;

    /// Premier duel où le joueur prend part, côté B compris hors fantôme.
    public Fight? FightOf(int player)
    {
        foreach (var fight in Fights)
            if (fight.A == player)
                return fight;
        foreach (var fight in Fights)
            if (fight.B == player && !fight.Ghost)
                return fight;
        return null;
    }
}
