using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>
/// Reset de saison — PURE.
///   - points conservés à moitié au-delà d'Argent, arrondis au palier de 50, plafond 900 ;
///   - ELO revient d'un quart vers 1000 ;
///   - récompenses par palier atteint.
/// </summary>
public static class SeasonLadder
{
    public const int ResetCap = 900;

    public static int ResetPoints(int points)
    {
        // Silver and below keep all their points.
        if (Leagues.FromPoints(points) <= League.Silver) return points;
        // Halved, then rounded down to a multiple of 50. Example: 1730 becomes 865, then 850;
        // anything over 1800 is capped at 900.
        int halved = points / 2 / 50 * 50;
        return System.Math.Min(ResetCap, halved);
    }

    /// <summary>
    /// Keeps three quarters of the gap to 1000. Example: 1400 becomes 1300, 800 becomes 850.
    /// </summary>
    public static int ResetRating(int rating) => 1000 + (rating - 1000) * 3 / 4;

    /// <summary>Coffres de palier — un par palier atteint.</summary>
    public static List<ChestKind> RewardChests(League best)
    {
        var chests = new List<ChestKind>();
        // Checks are cumulative, so a higher league also gets every lower chest.
        if (best >= League.Silver) chests.Add(ChestKind.Silver);
        if (best >= League.Gold) chests.Add(ChestKind.Gold);
        if (best >= League.Platinum) chests.Add(ChestKind.Gold);   // deux Gold à Platine
        if (best >= League.Diamond) chests.Add(ChestKind.Royal);
        return chests;
    }

    /// <summary>Cosmétiques de la saison, cumulés jusqu'au meilleur palier atteint.</summary>
    public static List<string> RewardCosmetics(League best, string seasonId)
    {
        // Every player receives the season badge, whatever league was reached.
        var list = new List<string> { "badge." + seasonId };
        if (best >= League.Gold) list.Add("frame." + seasonId);
        if (best >= League.Master) list.Add("emote." + seasonId);
        if (best >= League.Legend)
        {
            list.Add("title.legend." + seasonId);   // par saison, pas un titre éternel
            list.Add("arena." + seasonId);
        }
        return list;
    }
}

/// <summary>Profil du bot selon la ligue.</summary>
public sealed class BotProfile
{
    public int MistakePct;          // % de coups médiocres
    public int LevelCap = 9;
    public bool SeeksFusions;
    public bool DeniesOpponent;
    public int MaxRerolls;
    public bool SimulatesBranches;
    public int LayoutTrials;        // essais de placement
    public int InterestReserve;     // or réservé pour l'intérêt
    public int SimSeeds = 2;        // graines des simulations de branche
    public int FusionWeight = 6;    // poids de la « quasi-fusion » dans le score de palier
    public int BuyGainScale = 100;  // % du gain retenu pour un achat
    public int BuyGainCap = 12;     // plafond du gain retenu pour un achat
    public bool LevelFirst;
    public int[]? LevelPlan;        // niveau cible par tour
    public int PanicHp;
    public bool DisciplinedBuys;
    public bool SimulatesBuys;      // risque la banque sur un duel simulé
    public bool KeepsPairs;         // ne vend jamais une copie de plus de 1★ (valeur de fusion)
    public int SynergyWeight;

    public static BotProfile Tutorial() => new() { MistakePct = 60, LevelCap = 4 };
    /// <summary>
    /// Leagues above Master fall through to the strongest profile. A profile without LevelCap keeps
    /// the default of 9.
    /// </summary>
    public static BotProfile ForLeague(League league) => league switch
    {
        League.Bronze => new BotProfile { MistakePct = 40, LevelCap = 5 },
        League.Silver => new BotProfile { MistakePct = 30, LevelCap = 6, SeeksFusions = true },
        League.Gold => new BotProfile { MistakePct = 20, LevelCap = 7, SeeksFusions = true, MaxRerolls = 1 },
        League.Platinum => new BotProfile { MistakePct = 15, SeeksFusions = true, MaxRerolls = 2, SimulatesBranches = true },
        League.Diamond => new BotProfile { MistakePct = 10, SeeksFusions = true, MaxRerolls = 3, SimulatesBranches = true, LayoutTrials = 2, LevelFirst = true, LevelPlan = SteadyLevels },
        League.Master => new BotProfile { MistakePct = 7, SeeksFusions = true, MaxRerolls = 4, SimulatesBranches = true, LayoutTrials = 6, LevelFirst = true, LevelPlan = FastLevels, PanicHp = 10 },
        // Au-delà de Maître : le profil le plus fort.
        _ => new BotProfile {
            MistakePct = 0, SeeksFusions = true, MaxRerolls = 6, SimulatesBranches = true, LayoutTrials = 16,
            SimSeeds = 3, LevelFirst = true, LevelPlan = FastLevels,
            SimulatesBuys = true, PanicHp = 10, KeepsPairs = true
        }
    };

    /// <summary>
    /// One target level per turn index, 41 entries; FastLevels reaches each level earlier.
    /// </summary>
    private static readonly int[] SteadyLevels =
        { 1,1,2,3,3,4,4,4,4,5,5,5,5,6,6,6,6,6,7,7,
          7,7,7,7,8,8,8,8,8,8,9,9,9,9,9,9,9,9,9,9,9 };
    private static readonly int[] FastLevels =
        { 1,1,2,3,3,4,4,4,5,5,5,6,6,6,6,7,7,7,7,7,
          8,8,8,8,8,8,9,9,9,9,9,9,9,9,9,9,9,9,9,9,9 };
}
