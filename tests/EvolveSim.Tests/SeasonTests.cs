/*
 * Checks season definitions and the unit pool. Validate must pass the base season and a full
 * featured one, and must report each listed fault by its exact message. The tests also check the
 * copy counts Pool gives per creature, taking and returning copies, drawing by cost with empty
 * tiers skipped, and catalog lookups of unknown ids.
 */
namespace EvolveSim.Tests;

public class SeasonTests
{
    [Fact]
    public void ValidateListsEachProblem()
    {
        Assert.Empty(SeasonDef.Base.Validate());
        // Four economy, five combat and six crest augments, with every catalog hero active, make a
        // valid featured season.
        var augments = Augments.All.Where(a => a.Kind == AugmentKind.Economy).Take(4)
            .Concat(Augments.All.Where(a => a.Kind == AugmentKind.Combat).Take(5))
            .Concat(Augments.All.Where(a => a.Kind == AugmentKind.Crest).Take(6));
        var full = new SeasonDef
        {
            Rule = SeasonRules.Featured, Featured = ["pip", "rosa", "lila"],
            ActiveAugments = [.. augments.Select(a => a.Key)], ActiveHeroes = [.. Catalog.Heroes.Select(h => h.Id)],
        };
        Assert.Empty(full.Validate());
        (SeasonDef, string)[] cases =
        [
            (new() { Rule = "bogus" }, "règle inconnue : bogus"),
            (new() { Rule = SeasonRules.CrestOfTheMonth }, "règle crest_month sans race"),
            (new() { Rule = SeasonRules.Featured, Featured = ["pip"] }, "règle featured : 3 héros vedettes attendus"),
            (new() { Featured = ["nobody"] }, "héros vedette inconnu ou au repos : nobody"),
            (new() { NewHeroes = ["nobody"] }, "nouveau héros inconnu : nobody"),
            (new() { ActiveAugments = ["tutor", "nothing"] }, "bénédiction inconnue : nothing"),
            (new() { ActiveHeroes = [.. Catalog.Heroes.Select(h => h.Id), "nobody"] }, "héros inconnu : nobody"),
            (new() { ActiveHeroes = ["pip", "rosa", "lila"] }, "origine Fer : moins de 3 héros actifs"),
        ];
        // Each broken season must report its message among possibly others.
        foreach (var (season, problem) in cases)
            Assert.Contains(problem, season.Validate());
    }

    [Fact]
    public void PoolCountsCopiesDrawsAndReturns()
    {
        var pool = new Pool(6);
        Assert.Equal(19, pool.Remaining("pip"));   // 32 × 6 / 10
        Assert.Equal(3, Pool.CopiesFor(5, 2));      // never under 3
        Assert.True(pool.Take("pip"));
        pool.Return("pip", 3);
        // One taken and three returned: 19 - 1 + 3 = 21.
        Assert.Equal(21, pool.Remaining("pip"));
        string id = pool.DrawCost(5, new Rng(2))!;
        Assert.Equal(5, Catalog.Get(id).Cost);
        // DrawCost(5, …) takes one copy of the hero it draws.
        Assert.Equal(Pool.CopiesFor(5, 6) - 1, pool.Remaining(id));
        // A hero left out of ActiveHeroes gets no copies.
        Assert.Equal(0, new Pool(6, new SeasonDef { ActiveHeroes = ["rosa"] }).Remaining("pip"));
        // Unknown and monster ids count zero and are ignored.
        pool.Return("nobody", 1);
        Assert.False(pool.Take("nobody"));
        Assert.Equal((0, 0), (pool.Remaining("nobody"), pool.Remaining("zappie")));
    }

    [Fact]
    public void EmptyTiersAreSkippedWhenDrawing()
    {
        var pool = new Pool(2);
        // Every 1-cost hero is taken until none remain.
        foreach (var h in Catalog.Heroes.Where(h => h.Cost == 1))
            while (pool.Take(h.Id)) { }
        var rng = new Rng(4);
        // With tier 1 empty, level 1 has no cost to pick and Draw returns null, while level 3
        // picks only costs 2 or 3.
        Assert.Equal(0, pool.PickCost(1, rng));
        Assert.Null(pool.Draw(1, rng));
        for (int k = 0; k < 20; k++) Assert.InRange(pool.PickCost(3, rng), 2, 3);
    }

    [Fact]
    public void AnUnknownCreatureHasNoIndexAndCannotBeGot()
    {
        Assert.Equal(-1, Catalog.IndexOf("nobody"));
        Assert.Throws<ArgumentException>(() => Catalog.Get("nobody"));
    }
}
