/*
 * Defines the run-long augment records, the TeamBonus totals they are consolidated into, and a
 * fixed catalog of 30 augments with lookup by key. Each AugmentDef sets only the fields its entry
 * needs and leaves the rest at zero, so economy, combat and crest entries share one shape. Get
 * walks All in order and returns the catalog's own instance, so every caller reads the same
 * object.
 */
namespace Evolve.Sim;

/// <summary>
/// Un cumul lié au joueur pour toute la course (façon TFT).
/// </summary>
public sealed class AugmentDef
{
    public string Key = null!;
    /// <summary>
    /// Entries can combine several fields under one Kind: royal_charter is Economy with Gold 6 and
    /// Xp 6, battle_hymn is Combat with AsPct 6 and DamagePct 5.
    /// </summary>
    public AugmentKind Kind;
    public int Gold;           // économie : ponctuel, versé dès l'empoignement
    public int GoldPerRound;   // économie : chaque round
    public int InterestCap;    // économie : plafond d'intérêts ajouté
    public int Xp;             // économie : versé dès l'empoignement
    public int Components;     // économie : versés dès l'empoignement
    public int Hp;             // combat : cumulé comme bonus d'équipe au round suivant
    public int DamagePct;
    public int Spell;
    public int Armor;
    public int Mr;
    public int AsPct;
    /// <summary>
    /// Emblem entries leave this at Wild and origin crests leave CrestRole at Beast; these are the
    /// values Catalog.Monster gives every monster, not an origin or class any hero carries.
    /// </summary>
    public Origin CrestOf = Origin.Wild;  // crête : +X % aux Origines du joueur
    public Role CrestRole = Role.Beast;   // emblème : +Y % aux Classes du joueur
}

/// <summary>Bonus d'équipe consolidé issu des cumuls, appliqués au début d'un round.</summary>
public sealed class TeamBonus
{
    public int Hp;
    public int DamagePct;
    public int Spell;
    public int Armor;
    public int Mr;
    public int AsPct;
    /// <summary>
    /// Seven slots, matching the seven Origin values in these files (six hero origins plus Wild);
    /// ExtraRole likewise matches the seven Role values (six classes plus Beast). Readonly fixes
    /// only the array reference; the counts inside stay writable.
    /// </summary>
    public readonly int[] ExtraOrigin = new int[7]; // pourcentage supplémentaire par Origin
    public readonly int[] ExtraRole = new int[7];
    public readonly Dictionary<string, int> HeroLevel = [];
}

/// <summary>Catalogue des cumuls.</summary>
public static class Augments
{
    /// <summary>
    /// Thirty entries with distinct keys: nine economy, nine combat, six origin crests and six
    /// class emblems, interleaved rather than grouped by Kind.
    /// </summary>
    public static readonly IReadOnlyList<AugmentDef> All =
    [
        new() { Key = "royal_treasury", Kind = AugmentKind.Economy, Gold = 12 },
        new() { Key = "tax_collector", Kind = AugmentKind.Economy, GoldPerRound = 1, InterestCap = 2 },
        new() { Key = "tutor", Kind = AugmentKind.Economy, Xp = 10 },
        new() { Key = "blacksmith_crate", Kind = AugmentKind.Economy, Components = 2 },
        new() { Key = "field_rations", Kind = AugmentKind.Combat, Hp = 120 },
        new() { Key = "whetstone", Kind = AugmentKind.Combat, DamagePct = 10 },
        new() { Key = "arcane_spark", Kind = AugmentKind.Combat, Spell = 20 },
        new() { Key = "iron_skin", Kind = AugmentKind.Combat, Armor = 15, Mr = 15 },
        new() { Key = "war_drums", Kind = AugmentKind.Combat, AsPct = 12 },
        new() { Key = "crest_aubeval", Kind = AugmentKind.Crest, CrestOf = Origin.Aubeval },
        new() { Key = "crest_sylvanie", Kind = AugmentKind.Crest, CrestOf = Origin.Sylvanie },
        new() { Key = "crest_fer", Kind = AugmentKind.Crest, CrestOf = Origin.Fer },
        new() { Key = "crest_horde", Kind = AugmentKind.Crest, CrestOf = Origin.Horde },
        new() { Key = "crest_ossuaire", Kind = AugmentKind.Crest, CrestOf = Origin.Ossuaire },
        new() { Key = "crest_cendres", Kind = AugmentKind.Crest, CrestOf = Origin.Cendres },
        new() { Key = "spoils_of_war", Kind = AugmentKind.Economy, GoldPerRound = 2 },
        new() { Key = "royal_charter", Kind = AugmentKind.Economy, Gold = 6, Xp = 6 },
        new() { Key = "master_armory", Kind = AugmentKind.Economy, Components = 1, Gold = 6 },
        new() { Key = "savings_chest", Kind = AugmentKind.Economy, InterestCap = 3 },
        new() { Key = "battle_hymn", Kind = AugmentKind.Combat, AsPct = 6, DamagePct = 5 },
        new() { Key = "warding_runes", Kind = AugmentKind.Combat, Mr = 25, Hp = 40 },
        new() { Key = "bulwark", Kind = AugmentKind.Combat, Armor = 20, Hp = 30 },
        new() { Key = "spellblade", Kind = AugmentKind.Combat, Spell = 10, DamagePct = 5 },
        new() { Key = "hearty_feast", Kind = AugmentKind.Combat, Hp = 70, DamagePct = 4 },
        new() { Key = "emblem_guardian", Kind = AugmentKind.Crest, CrestRole = Role.Guardian },
        new() { Key = "emblem_blade", Kind = AugmentKind.Crest, CrestRole = Role.Blade },
        new() { Key = "emblem_archer", Kind = AugmentKind.Crest, CrestRole = Role.Archer },
        new() { Key = "emblem_arcanist", Kind = AugmentKind.Crest, CrestRole = Role.Arcanist },
        new() { Key = "emblem_shadow", Kind = AugmentKind.Crest, CrestRole = Role.Shadow },
        new() { Key = "emblem_priest", Kind = AugmentKind.Crest, CrestRole = Role.Priest },
    ];

    /// <summary>
    /// Compares keys with case-sensitive ordinal equality and returns the first match. An unknown
    /// or null key yields null instead of an exception, so callers must test the result before
    /// reading fields.
    /// </summary>
    public static AugmentDef? Get(string key)
    {
        foreach (var a in All)
        {
            if (a.Key == key) return a;
        }
        return null;
    }
}
