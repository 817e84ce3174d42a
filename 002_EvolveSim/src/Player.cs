/*
 * Holds one player's match state: health, economy, level, streak and placement, plus fixed-size
 * bench, board and shop arrays in which null marks an empty slot. Lookups, counts and removal scan
 * Board before Bench, so a unit in either array counts as owned, while LastCombatBoard keeps a
 * separate snapshot as BoardEntry records.
 */
using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>Entrée du plateau au moment d'un combat.</summary>
public sealed class BoardEntry
{
    public int UnitId;
    public string CreatureId;
    public int Stars;
    public Branch Branch = Branch.None;
    public bool Awakened;
    public int Col;
    public int Row;
    public List<int> Items = new();
}

public sealed class Player
{
    public int Index;
    public int Hp = Match.StartHp;
    public int Gold;
    public int Xp;
    public int Level = Match.StartLevel;
    public int Streak;
    public bool Alive = true;
    public bool WonLast;
    public int Placement;         // 0 = en jeu

    public readonly Unit?[] Bench = new Unit?[Match.BenchSize];
    public readonly Unit?[] Board = new Unit?[Arena.Rows * Arena.Cols];   // grille 7×4
    public readonly string?[] Shop = new string?[Match.ShopSize];

    /// <summary>Photo du plateau au dernier duel.</summary>
    public List<BoardEntry> LastCombatBoard = new();

    public readonly List<int> ItemBench = new();
    public readonly List<string> Augments = new();
    public string[]? AugmentOffer;

    public int ReliefStage;

    public int CarouselPick = -1;   // index de la case carrousel achetée (-1 = aucune)

    public bool OpponentIsGhost;

    public int GoldPerRound;
    public int Opponent = -1;
    public int LastOpponent = -1;
    public readonly TeamBonus Bonus = new();
    public int InterestCap = Match.MaxInterest;

    public int BoardCount => Count(Board);
    public int BenchCount => Count(Bench);
    private static int Count(Unit?[] slots) { int n = 0; foreach (var u in slots) if (u != null) n++; return n; }

    /// <summary>Toutes les unités du joueur, plateau + banc.</summary>
    public List<Unit> Units()
    {
        var list = new List<Unit>();
        foreach (var u in Board) if (u != null) list.Add(u);
        foreach (var u in Bench) if (u != null) list.Add(u);
        return list;
    }

    /// <summary>
    /// Returns the first unit with that id, checking the board before the bench; null when neither
    /// array holds it.
    /// </summary>
    public Unit? Find(int unitId)
    {
        foreach (var u in Board) if (u != null && u.Id == unitId) return u;
        foreach (var u in Bench) if (u != null && u.Id == unitId) return u;
        return null;
    }

    public int BoardIndexOf(Unit u) => System.Array.IndexOf(Board, u);
    public int BenchIndexOf(Unit u) => System.Array.IndexOf(Bench, u);
    /// <summary>
    /// Index of the first empty bench slot, or -1 when every slot is filled, since Array.IndexOf
    /// returns -1 when nothing matches.
    /// </summary>
    public int FreeBenchSlot() => System.Array.IndexOf(Bench, null);

    /// <summary>
    /// Only the exact star level counts: with two 1★ copies and one 2★ copy of one creature, asking
    /// for 1★ gives 2. A fresh list is built through Units on each call.
    /// </summary>
    public int CountCopies(string creatureId, int stars)
    {
        int n = 0;
        foreach (var u in Units()) if (u.CreatureId == creatureId && u.Stars == stars) n++;
        return n;
    }

    /// <summary>
    /// Clears the unit by reference from whichever array holds it; a unit held by neither array
    /// leaves both unchanged.
    /// </summary>
    public void Remove(Unit u)
    {
        int i = BoardIndexOf(u);
        if (i >= 0) Board[i] = null;
        i = BenchIndexOf(u);
        if (i >= 0) Bench[i] = null;
    }
}
