using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>A creature on a player's board or bench, with its mutable situation.</summary>
public sealed class Unit {
    /// <summary>
    /// Unique per player; the bot also builds negative Ids for hypothetical and enemy units.
    /// </summary>
    public int Id;
    public string CreatureId;
    public int Stars = 1;
    public Branch Branch = Branch.None;
    public bool PendingBranch;
    /// <summary>The exploit has been achieved: the awakened ability is in effect.</summary>
    public bool Awakened;
    public int ExploitProgress;
    public readonly List<int> Items = new();

    public CreatureDef Def => Catalog.Get(CreatureId);
    /// <summary>
    /// Three stars multiply: 324 is 180 times 1.8 and 225 is 150 times 1.5, percent of the one-star
    /// value.
    /// </summary>
    public static int StatPct(int stars) => stars == 2 ? 180 : stars == 1 ? 100 : 324;
    public static int AbilityPct(int stars) => stars == 2 ? 150 : stars == 1 ? 100 : 225;
    /// <summary>Copies consumed to produce each star level.</summary>
    public static int Copies(int stars) => stars == 2 ? 3 : stars == 1 ? 1 : 9;

    /// <summary>Rough market value for outcome ranking: cost, star and items.</summary>
    public int Power => Def.Cost * Copies(Stars) * (Awakened ? 13 : 10) + 4 * Items.Count;
}
