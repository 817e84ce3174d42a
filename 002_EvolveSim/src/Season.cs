/*
 * SeasonRules lists the accepted rule keys and the expected count of active augments per kind;
 * SeasonDef holds one season's overrides of the base catalog. IsHeroActive and IsAugmentActive
 * treat a null set as everything active, which Pool and Validate rely on. Validate collects
 * messages instead of throwing: the rule and its required data, featured and new heroes against
 * the catalog, the augment mix, and for a rotated roster its spread by origin, role and cost.
 */
using System;
using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>Règles de saison et répartition attendue des bénédictions actives.</summary>
public static class SeasonRules
{
    public const string Featured = "featured";
    public const string RoyalForge = "royal_forge";
    public const string GenerousMarket = "generous_market";
    public const string CrestOfTheMonth = "crest_month";
    public const string Fortune = "fortune";
    public const string Relief = "relief";

    /// <summary>
    /// 4 + 5 + 6 = 15; Validate requires both the total and each per-kind count to match.
    /// </summary>
    public const int ActiveAugments = 15;
    public const int ActiveEconomy = 4;
    public const int ActiveCombat = 5;
    public const int ActiveCrest = 6;

    public static readonly string[] All = { Featured, RoyalForge, GenerousMarket, CrestOfTheMonth, Fortune, Relief };
}

/// <summary>
/// Définition d'une saison. Une saison surcharge le catalogue de
/// base : vedettes, nouveaux héros, rotation, correctifs de puissance, règle unique.
/// </summary>
public sealed class SeasonDef
{
    public string Id = "base";
    public int Number;
    public DateTime StartUtc = DateTime.MinValue;   // MinValue/MaxValue : la base couvre toujours
    public DateTime EndUtc = DateTime.MaxValue;

    /// <summary>Héros vedettes (règle featured : 3 attendus).</summary>
    public HashSet<string> Featured = new();

    /// <summary>Règle optionnelle : featured | royal_forge | generous_market | crest_month | fortune | relief.</summary>
    public string Rule = "";
    /// <summary>Origine mise en avant par la règle crest_month.</summary>
    public Origin RuleOrigin = Origin.Wild;

    /// <summary>Héros introduits cette saison ; ils doivent exister au catalogue.</summary>
    public HashSet<string> NewHeroes = new();

    /// <summary>Roster actif d'une saison rotationnée ; null = tout le catalogue.</summary>
    public HashSet<string>? ActiveHeroes;

    public bool IsHeroActive(string id) => ActiveHeroes == null || ActiveHeroes.Contains(id);

    /// <summary>Bénédictions actives (15 = 4/5/6) ; null = tout le catalogue.</summary>
    public HashSet<string>? ActiveAugments;
    public bool IsAugmentActive(string key) => ActiveAugments == null || ActiveAugments.Contains(key);

    /// <summary>Correctifs de puissance, par espèce.</summary>
    public Dictionary<string, BalancePatch> Balance = new();
    public BalancePatch? PatchFor(string id) => Balance.TryGetValue(id, out var p) ? p : null;

    /// <summary>
    /// Shared default season with no rule, empty sets and null rosters, so every hero and augment
    /// counts as active; Pool falls back to it when given no season.
    /// </summary>
    public static readonly SeasonDef Base = new();

    /// <summary>
    /// Vérifie la cohérence de la saison.
    /// Retourne les problèmes (vide = ok).
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        // An empty Rule means no rule and passes; any other value must appear in SeasonRules.All.
        if (Rule.Length > 0 && Array.IndexOf(SeasonRules.All, Rule) < 0)
            problems.Add($"règle inconnue : {Rule}");
        if (Rule == SeasonRules.CrestOfTheMonth && RuleOrigin == Origin.Wild)
            problems.Add("règle crest_month sans race");
        if (Rule == SeasonRules.Featured && Featured.Count != 3)
            problems.Add("règle featured : 3 héros vedettes attendus");
        // Featured heroes are checked whatever the rule: each must exist in the catalog and be
        // active in the roster.
        foreach (var f in Featured)
            if (Catalog.IndexOf(f) < 0 || !IsHeroActive(f))
                problems.Add($"héros vedette inconnu ou au repos : {f}");
        foreach (var n in NewHeroes)
            if (Catalog.IndexOf(n) < 0) problems.Add($"nouveau héros inconnu : {n}");
        if (ActiveAugments != null)
        {
            int eco = 0, combat = 0, crest = 0;
            foreach (string a in ActiveAugments)
            {
                var d = Augments.Get(a);
                // Unknown keys are reported and left out of the per-kind counts; any kind other
                // than Economy or Combat counts as crest.
                if (d == null) { problems.Add($"bénédiction inconnue : {a}"); continue; }
                if (d.Kind == AugmentKind.Economy) eco++;
                else if (d.Kind == AugmentKind.Combat) combat++;
                else crest++;
            }
            // Total and mix must both match: 15 actives split 5 economy, 4 combat and 6 crest
            // still yield a problem.
            if (ActiveAugments.Count != SeasonRules.ActiveAugments
                || eco != SeasonRules.ActiveEconomy
                || combat != SeasonRules.ActiveCombat
                || crest != SeasonRules.ActiveCrest)
                problems.Add($"bénédictions : {ActiveAugments.Count} actives ({eco} économie, " +
                    $"{combat} combat, {crest} blasons) au lieu de 15 ({SeasonRules.ActiveEconomy}, " +
                    $"{SeasonRules.ActiveCombat}, {SeasonRules.ActiveCrest})");
        }

        // A null roster means the full catalog, so the roster balance checks below are skipped.
        if (ActiveHeroes == null) return problems;
        var perOrigin = new Dictionary<Origin, int>();
        var perRole = new Dictionary<Role, int>();
        var byCost = new int[6];
        var expect = new int[6];
        foreach (var h in Catalog.Heroes) expect[h.Cost]++;
        foreach (var id in ActiveHeroes)
        {
            int i = Catalog.IndexOf(id);
            // Ids past the hero range, such as non-hero catalog entries, are reported like unknown
            // ids.
            if (i < 0 || i >= Catalog.Heroes.Count) { problems.Add($"héros inconnu : {id}"); continue; }
            var x = Catalog.Heroes[i];
            perOrigin[x.Origin] = perOrigin.TryGetValue(x.Origin, out var c) ? c + 1 : 1;
            perRole[x.Role] = perRole.TryGetValue(x.Role, out var r) ? r + 1 : 1;
            byCost[x.Cost]++;
        }
        // A missing origin or role counts as zero; Wild and Beast are exempt from the minimum of
        // three active heroes.
        foreach (Origin o in Enum.GetValues(typeof(Origin)))
            if (o != Origin.Wild && (!perOrigin.TryGetValue(o, out int n) || n < 3))
                problems.Add($"origine {o} : moins de 3 héros actifs");
        foreach (Role r in Enum.GetValues(typeof(Role)))
            if (r != Role.Beast && (!perRole.TryGetValue(r, out int n2) || n2 < 3))
                problems.Add($"classe {r} : moins de 3 héros actifs");
        // For costs 1 to 5, the count of active heroes must equal the count in the whole hero
        // list.
        for (int c = 1; c <= 5; c++)
            if (byCost[c] != expect[c])
                problems.Add($"coût {c} : {byCost[c]} héros actifs au lieu de {expect[c]}");
        return problems;
    }
}
