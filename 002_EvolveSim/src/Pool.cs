/*
 * Keeps a shared stock of remaining copies per hero, indexed in parallel with Catalog.Heroes and
 * filled from hero cost and player count, with zero for heroes the season rests. Draw picks a cost
 * tier from the level odds, skipping tiers without stock, then a hero in that tier weighted by its
 * remaining copies, and decrements it; Take removes a chosen copy and Return adds copies back.
 */
namespace Evolve.Sim;

/// <summary>
/// Pool partagé entre les joueurs.
/// </summary>
public sealed class Pool
{
    private readonly int[] _remaining;

    /// <summary>
    /// Copies proportionnelles au nombre de joueurs (2 à 10) ; héros hors saison absents.
    /// </summary>
    public Pool(int players = Match.DefaultPlayers, SeasonDef? season = null)
    {
        season ??= SeasonDef.Base;
        _remaining = new int[Catalog.Heroes.Count];
        for (int i = 0; i < _remaining.Length; i++)
            _remaining[i] = season.IsHeroActive(Catalog.Heroes[i].Id) ? CopiesFor(Catalog.Heroes[i].Cost, players) : 0;
    }

    /// <summary>
    /// Player count is clamped to 2..10, then copies scale in tenths with integer division and a
    /// floor of 3: cost 5 at 8 players gives 9*8/10 = 7, while at 2 players 9*2/10 = 1 rises to 3.
    /// </summary>
    public static int CopiesFor(int cost, int players)
    {
        int p = System.Math.Max(2, System.Math.Min(10, players));
        return System.Math.Max(3, CopiesByCost[cost] * p / 10);
    }

    public static readonly int[] CopiesByCost = { 0, 32, 24, 18, 12, 9 };

    /// <summary>
    /// Catalog indices at or beyond the hero count map to -1, so such ids report 0 remaining and
    /// Take and Return ignore them.
    /// </summary>
    private static int Slot(string id)
    {
        int i = Catalog.IndexOf(id);
        return i >= Catalog.Heroes.Count ? -1 : i;
    }

    public int Remaining(string creatureId) { int i = Slot(creatureId); return i < 0 ? 0 : _remaining[i]; }

    public void Return(string creatureId, int copies)
    {
        int i = Slot(creatureId);
        if (i >= 0) _remaining[i] += copies;
    }

    /// <summary>Retire un exemplaire précis, choisi par le joueur.</summary>
    public bool Take(string creatureId)
    {
        int i = Slot(creatureId);
        if (i < 0 || _remaining[i] <= 0) return false;
        _remaining[i]--;
        return true;
    }

    private int TierRemaining(int cost)
    {
        int n = 0;
        for (int i = 0; i < _remaining.Length; i++)
            if (Catalog.Heroes[i].Cost == cost) n += _remaining[i];
        return n;
    }

    public string? Draw(int level, Rng rng) => DrawCost(PickCost(level, rng), rng);

    /// <summary>Coût tiré selon le niveau — 0 si pénurie.</summary>
    public int PickCost(int level, Rng rng)
    {
        int[] weights = Odds[System.Math.Max(1, System.Math.Min(9, level))];
        // Les paliers épuisés sont ignorés.
        int[] eff = new int[5];
        int total = 0;
        for (int i = 0; i < 5; i++)
        {
            // A tier keeps its weight only while it has stock: at level 3 with no cost-2 copies
            // left, total is 75, so r below 72 gives cost 1 and 72 to 74 gives cost 3.
            if (weights[i] > 0 && TierRemaining(i + 1) > 0) eff[i] = weights[i];
            total += eff[i];
        }
        // 0 means no weighted tier has stock; DrawCost treats a cost of 0 as no draw, so Draw then
        // returns null.
        if (total == 0) return 0;
        int r = rng.Next(total);
        for (int i = 0; i < 5; i++)
        {
            if (r < eff[i]) return i + 1;
            r -= eff[i];
        }
        return 0;
    }

    public string? DrawCost(int cost, Rng rng)
    {
        if (cost <= 0 || TierRemaining(cost) == 0) return null;
        // r indexes one copy among all copies left in the tier, so a hero with 5 copies left is
        // five times as likely as one with 1.
        int r = rng.Next(TierRemaining(cost));
        for (int i = 0; i < _remaining.Length; i++)
        {
            if (Catalog.Heroes[i].Cost != cost) continue;
            if (r < _remaining[i]) { _remaining[i]--; return Catalog.Heroes[i].Id; }
            r -= _remaining[i];
        }
        throw new System.InvalidOperationException("Tirage incohérent dans le stock.");
    }

    public static readonly int[][] Odds =
    {
        null!,                              // niveau 0 inutilisé
        new[] {100, 0, 0, 0, 0},            // 1
        new[] {100, 0, 0, 0, 0},            // 2
        new[] {72, 25, 3, 0, 0},            // 3
        new[] {52, 33, 14, 1, 0},           // 4
        new[] {40, 34, 22, 4, 0},           // 5
        new[] {28, 34, 30, 7, 1},           // 6
        new[] {20, 30, 34, 13, 3},          // 7
        new[] {16, 22, 34, 22, 6},          // 8
        new[] {12, 16, 28, 30, 14}          // 9
    };
}
