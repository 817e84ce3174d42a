/*
 * Builds the cosmetic catalog once from Catalog.All: one portrait per non-monster creature priced
 * by cost tier, four portraits per monster (base, a, b, awakened), and two arenas. Lookups go
 * through an id dictionary, and ownership counts free entries as owned. Buy and equip checks
 * return a CosmeticError. When a profile has no valid choice, or belongs to a bot, its portrait is
 * picked by hashing the profile id with FNV-1a, so the same id gives the same portrait on every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evolve.Sim;

public sealed class CosmeticDef
{
    public string Id = null!;
    public CosmeticKind Kind;
    public int Price;
    public CosmeticRarity Rarity;
    /// <summary>
    /// Both conditions are needed: an entry with ForSale false and price 0 is not free, so Owns
    /// requires it in the purchase list.
    /// </summary>
    public bool Free => ForSale && Price == 0;
    public string Creature = "";
    public string Form = "";
    public bool ForSale = true;
    public string Origin = "shop";
}

public static class Cosmetics
{
    public const string DefaultArena = "arena.cimes";
    public const string PortraitPrefix = "portrait.";

    // Prix du héros : 150 / 300 / 600 / 1000 écus.
    private static readonly int[] HeroPortraitPrice = [0, 0, 150, 300, 600, 1000];

    /// <summary>
    /// The keys double as id suffixes: "base" adds nothing, the others append ".a", ".b" or
    /// ".awakened".
    /// </summary>
    private static readonly Dictionary<string, (int Price, CosmeticRarity Rarity)> MonsterForm = new()
    {
        ["base"] = (100, CosmeticRarity.Common),
        ["a"] = (250, CosmeticRarity.Rare),
        ["b"] = (250, CosmeticRarity.Rare),
        ["awakened"] = (500, CosmeticRarity.Epic)
    };

    /// <summary>
    /// All must stay above ById, FreePortraits and PaidPortraits, since static initializers run in
    /// textual order and those three read it. ToDictionary throws on a duplicate id.
    /// </summary>
    public static readonly IReadOnlyList<CosmeticDef> All = Build();
    private static readonly Dictionary<string, CosmeticDef> ById = All.ToDictionary(c => c.Id);
    /// <summary>
    /// Holds only tier-1 hero portraits, because every monster form costs at least 100. If this is
    /// empty, DefaultPortrait divides by zero and throws.
    /// </summary>
    private static readonly string[] FreePortraits = All
        .Where(c => c.Kind == CosmeticKind.Portrait && c.Free).Select(c => c.Id).ToArray();
    /// <summary>
    /// Holds hero portraits of tier 2 and up plus every monster form.
    /// </summary>
    private static readonly string[] PaidPortraits = All
        .Where(c => c.Kind == CosmeticKind.Portrait && c.ForSale && c.Price > 0).Select(c => c.Id).ToArray();

    private static List<CosmeticDef> Build()
    {
        var list = new List<CosmeticDef>();
        foreach (CreatureDef creature in Catalog.All.Where(c => !c.Monster))
        {
            // Cost is clamped to 1–5 to index the price table, so index 0 is never read. Example:
            // cost 7 gives tier 5, price 1000 and rarity value 4; cost 1 gives price 0, which
            // makes that portrait free.
            int tier = Math.Max(1, Math.Min(5, creature.Cost));
            list.Add(new CosmeticDef
            {
                Id = PortraitPrefix + creature.Id,
                Kind = CosmeticKind.Portrait,
                Price = HeroPortraitPrice[tier],
                Rarity = (CosmeticRarity)(tier - 1),
                Creature = creature.Id,
                Form = "base"
            });
        }
        foreach (CreatureDef creature in Catalog.All.Where(c => c.Monster))
            foreach (var form in MonsterForm)
                list.Add(new CosmeticDef
                {
                    Id = PortraitPrefix + creature.Id + (form.Key == "base" ? "" : "." + form.Key),
                    Kind = CosmeticKind.Portrait,
                    Price = form.Value.Price,
                    Rarity = form.Value.Rarity,
                    Creature = creature.Id,
                    Form = form.Key
                });
        // At price 0 and for sale, the default arena counts as free, so ArenaOf's fallback is
        // always owned.
        list.Add(new CosmeticDef { Id = DefaultArena, Kind = CosmeticKind.Arena, Price = 0, Rarity = CosmeticRarity.Common });
        list.Add(new CosmeticDef { Id = "arena.nuees", Kind = CosmeticKind.Arena, Price = 1500, Rarity = CosmeticRarity.Legendary });
        return list;
    }

    /// <summary>
    /// A null or unknown id gives null instead of throwing.
    /// </summary>
    public static CosmeticDef? Get(string? id) => id != null && ById.TryGetValue(id, out var cosmetic) ? cosmetic : null;

    /// Possédé si gratuit, sinon s'il figure parmi les achats du profil.
    public static bool Owns(ICollection<string> owned, string? id) => Get(id) is { } c && (c.Free || owned.Contains(id!));

    /// <summary>
    /// Checks run in a fixed order: unknown, owned, not for sale, funds. A free entry therefore
    /// reports Owned and never None.
    /// </summary>
    public static CosmeticError CanBuy(ICollection<string> owned, int ecus, string? id)
    {
        var c = Get(id);
        if (c == null)
            return CosmeticError.Unknown;
        if (Owns(owned, id))
            return CosmeticError.Owned;
        if (!c.ForSale)
            return CosmeticError.NotForSale;
        return ecus >= c.Price ? CosmeticError.None : CosmeticError.NotEnoughEcus;
    }

    /// <summary>
    /// A kind mismatch, such as an arena id offered as a portrait, is reported as Unknown rather
    /// than NotOwned.
    /// </summary>
    public static CosmeticError CanEquip(ICollection<string> owned, string? id, CosmeticKind kind)
    {
        var c = Get(id);
        if (c == null || c.Kind != kind)
            return CosmeticError.Unknown;
        return Owns(owned, id) ? CosmeticError.None : CosmeticError.NotOwned;
    }

    /// <summary>
    /// The hash is reduced modulo the pool size. Example: hash 10 with 4 free portraits picks index
    /// 2.
    /// </summary>
    public static string DefaultPortrait(string profileId) => FreePortraits[StableHash(profileId) % (uint)FreePortraits.Length];

    /// Portrait d'un opposant : 30 % des profils en possèdent un payant du catalogue.
    public static string BotPortrait(string profileId)
    {
        // The last two decimal digits decide the 30 % split, and the quotient picks the paid
        // portrait. Example: hash 1234 leaves 34, so the default is used; hash 1229 leaves 29, so
        // the pick is index 12 modulo the count.
        uint hash = StableHash(profileId);
        return hash % 100 >= 30 ? DefaultPortrait(profileId) : PaidPortraits[(hash / 100) % (uint)PaidPortraits.Length];
    }

    /// <summary>
    /// Bots ignore ownership and choice. A player falls back to the default when the choice is
    /// null, unknown, not a portrait or not owned.
    /// </summary>
    public static string PortraitOf(ICollection<string> owned, string? chosen, string profileId, bool isBot)
        => isBot ? BotPortrait(profileId)
            : chosen is { } id && CanEquip(owned, id, CosmeticKind.Portrait) == CosmeticError.None ? id : DefaultPortrait(profileId);

    /// Décor : celui choisi s'il est possédé, sinon l'arène des Cîmes.
    public static string ArenaOf(ICollection<string> owned, string? chosen) =>
        chosen is { } id && CanEquip(owned, id, CosmeticKind.Arena) == CosmeticError.None ? id : DefaultArena;

    /// Hachage FNV-1a stable.
    private static uint StableHash(string? s)
    {
        // This is the 32-bit FNV offset basis, and 16777619 below is the FNV prime. Unchecked
        // keeps the multiply wrapping.
        uint hash = 2166136261u;
        // A null string hashes like an empty one and returns the offset basis.
        foreach (char c in s ?? "")
            unchecked { hash = (hash ^ c) * 16777619u; }
        return hash;
    }
}
