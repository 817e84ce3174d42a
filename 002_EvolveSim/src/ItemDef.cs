/*
 * Defines six components and combined items built from a fixed recipe table. A combined item's
 * stats are the sum of its two components' stats times 1.5, rounded down, plus an effect. All
 * lists the components at ids 0–5, then the recipes from 6 onward in table order. Combine maps an
 * unordered pair of component ids to the combined item's id.
 */
using System;
using System.Collections.Generic;

namespace Evolve.Sim;

public sealed class ItemDef
{
    public int Id;
    public string Key = null!;
    /// <summary>
    /// A and B hold component ids. B below zero marks a component, so components leave both at -1.
    /// </summary>
    public int A = -1, B = -1;
    public bool IsComponent => B < 0;
    public int Ad;
    public int AsPct;
    public int Spell;
    public int Armor;
    public int Mr;
    public int Hp;
    public ItemEffect Effect;
}

public static class Items
{
    public const int ComponentCount = 6;

    /// Plafond d'objets d'une unité de combat.
    public const int MaxPerUnit = 3;

    public static readonly ItemDef[] Components =
    {
        new() { Id = 0, Key = "sword", Ad = 15 },
        new() { Id = 1, Key = "bow", AsPct = 15 },
        new() { Id = 2, Key = "wand", Spell = 15 },
        new() { Id = 3, Key = "mail", Armor = 20 },
        new() { Id = 4, Key = "cloak", Mr = 20 },
        new() { Id = 5, Key = "belt", Hp = 150 }
    };

    /// <summary>
    /// Every recipe lists A ≤ B, which lets Combine normalize a pair by swapping. The 21 entries
    /// cover each unordered pair of the six components exactly once.
    /// </summary>
    private static readonly (int A, int B, string Key, ItemEffect Effect)[] Recipes =
    {
        (0, 0, "great_blade", ItemEffect.Execute), (0, 1, "hunter_horn", ItemEffect.Rage),
        (0, 2, "runed_saber", ItemEffect.SpellCrit), (0, 3, "spiked_plate", ItemEffect.Thorns),
        (0, 4, "vampire_fang", ItemEffect.Lifesteal), (0, 5, "war_axe", ItemEffect.Splash),
        (1, 1, "longbow", ItemEffect.Range), (1, 2, "storm_rod", ItemEffect.ManaOnHit),
        (1, 3, "thorn_buckler", ItemEffect.StunOnHit), (1, 4, "ember_quiver", ItemEffect.Burn),
        (1, 5, "pirate_hook", ItemEffect.GoldOnKill),
        (2, 2, "archmage_tome", ItemEffect.DoubleCast), (2, 3, "sun_amulet", ItemEffect.Shield),
        (2, 4, "moon_crown", ItemEffect.ManaStart), (2, 5, "life_staff", ItemEffect.Heal),
        (3, 3, "tower_shield", ItemEffect.Taunt), (3, 4, "iron_will", ItemEffect.Tenacity),
        (3, 5, "troll_hide", ItemEffect.Regen), (4, 4, "veil_of_night", ItemEffect.Blind),
        (4, 5, "phoenix_feather", ItemEffect.Revive), (5, 5, "giant_heart", ItemEffect.Crit)
    };

    /// Composants en premier, puis les recettes.
    private static List<ItemDef> Build()
    {
        // Copying the components first keeps them at ids 0–5, and Id = list.Count then gives each
        // recipe its position in the list.
        var list = new List<ItemDef>(Components);
        foreach (var (a, b, key, effect) in Recipes)
        {
            var pa = Components[a];
            var pb = Components[b];
            list.Add(new ItemDef
            {
                Id = list.Count,
                Key = key,
                A = a, B = b,
                Effect = effect,
                Ad = (pa.Ad + pb.Ad) * 3 / 2,
                AsPct = (pa.AsPct + pb.AsPct) * 3 / 2,
                Spell = (pa.Spell + pb.Spell) * 3 / 2,
                Armor = (pa.Armor + pb.Armor) * 3 / 2,
                Mr = (pa.Mr + pb.Mr) * 3 / 2,
                Hp = (pa.Hp + pb.Hp) * 3 / 2
            });
        }
        return list;
    }

    /// <summary>
    /// This must stay below Components and Recipes, since static initializers run in textual order
    /// and Build reads both.
    /// </summary>
    public static readonly IReadOnlyList<ItemDef> All = Build();

    /// <summary>
    /// Indexes directly, which works because each Id equals its list position. An id out of range
    /// throws.
    /// </summary>
    public static ItemDef Get(int id) => All[id];

    /// Combinaison de deux composants. ArgumentException hors table de recettes.
    public static int Combine(int a, int b)
    {
        // The swap lets (3, 1) match the stored recipe (1, 3).
        if (a > b)
            (a, b) = (b, a);
        // Scans linearly. A pair containing a combined id, or any id outside 0–5, matches no
        // recipe and throws.
        foreach (var item in All)
            if (!item.IsComponent && item.A == a && item.B == b)
                return item.Id;
        throw new ArgumentException("Recette inconnue");
    }
}
