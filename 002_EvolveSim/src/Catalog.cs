/*
 * Builds every hero and monster definition once, at type initialization, from per-role cost-1
 * stats that are then scaled by cost. Static fields initialize in declaration order: ClassBase and
 * ClassExploit must exist before Heroes calls Hero, and All must be filled before IndexById calls
 * BuildIndex, so moving a field above the ones it reads would fail type initialization. Heroes
 * come first in All and Monsters follow, which fixes every creature's index. IndexOf and Get
 * resolve an id through that index, the first reporting -1 for an unknown id and the second
 * throwing.
 */
namespace Evolve.Sim;

/// <summary>
/// Le catalogue en dur des 24 Héros + 8 Monstres. Tout est paramétrique et n'apparaît qu'ici.
/// </summary>
public static class Catalog
{
    // Socle de classe (≈ rôle) au coût 1 — grands multiplicateurs indépendants par coût/forme.
    private sealed class Base
    {
        /// <summary>
        /// Values are copied into each hero; Hero scales only Hp and Ad by cost, so AS, range,
        /// armor, MR and mana stay the same at every cost.
        /// </summary>
        public int Hp, Ad, As, Range, Armor, Mr, StartMana, MaxMana;
    }

    /// <summary>
    /// Beast has no entry, so calling Hero with Role.Beast would throw KeyNotFoundException;
    /// monsters avoid this by going through Monster, which sets its own stats.
    /// </summary>
    private static readonly Dictionary<Role, Base> ClassBase = new()
    {
        [Role.Guardian] = new Base { Hp = 760, Ad = 46, As = 60, Range = 1, Armor = 45, Mr = 35, StartMana = 40, MaxMana = 90 },
        [Role.Blade] = new Base { Hp = 640, Ad = 58, As = 70, Range = 1, Armor = 30, Mr = 25, StartMana = 0, MaxMana = 70 },
        [Role.Archer] = new Base { Hp = 500, Ad = 52, As = 72, Range = 4, Armor = 20, Mr = 20, StartMana = 0, MaxMana = 70 },
        [Role.Arcanist] = new Base { Hp = 500, Ad = 38, As = 65, Range = 4, Armor = 20, Mr = 25, StartMana = 30, MaxMana = 80 },
        [Role.Shadow] = new Base { Hp = 540, Ad = 60, As = 80, Range = 1, Armor = 20, Mr = 20, StartMana = 0, MaxMana = 60 },
        [Role.Priest] = new Base { Hp = 560, Ad = 36, As = 65, Range = 3, Armor = 20, Mr = 25, StartMana = 30, MaxMana = 80 },
    };

    /// <summary>
    /// Priest maps to HealingDone, which has no arm of its own in ExploitTarget and takes the
    /// default 2600 + 500·cost, e.g. 3600 at cost 2. Beast is absent here as well.
    /// </summary>
    private static readonly Dictionary<Role, ExploitKind> ClassExploit = new()
    {
        [Role.Guardian] = ExploitKind.DamageTaken,
        [Role.Blade] = ExploitKind.Kills,
        [Role.Archer] = ExploitKind.DamageDealt,
        [Role.Arcanist] = ExploitKind.Casts,
        [Role.Shadow] = ExploitKind.KillsInOneCombat,
        [Role.Priest] = ExploitKind.HealingDone,
    };

    // Cible d'exploit selon son type et le coût.
    private static int ExploitTarget(ExploitKind k, int cost) => k switch
    {
        ExploitKind.DamageTaken => 3500 + 600 * cost,
        ExploitKind.Kills => 4 + cost,
        ExploitKind.DamageDealt => 3000 + 600 * cost,
        ExploitKind.Casts => 8 + cost,
        ExploitKind.KillsInOneCombat => 3,
        _ => 2600 + 500 * cost,
    };

    // Montant d'une aptitude de classe (Shield/Heal/Damage de AbilityDef) par coût — la dose
    // de la MÈME classe monte de 25 % à chaque coût supplémentaire dans la file.
    private static AbilityDef Ab(
        int cost,
        TargetRule target,
        int damage = 0,
        int radius = 0,
        int heal = 0,
        int shield = 0,
        int healRadius = 0,
        int allies = 1,
        int stunTicks = 0,
        int blindTicks = 0,
        bool burn = false,
        int asPct = 0,
        int buffTicks = 0,
        bool leap = false,
        bool cleanse = false,
        int reflectPct = 0,
        bool drain = false)
    {
        // Only Damage, Heal and Shield are scaled; radius, tick counts, AsPct and ReflectPct pass
        // through unchanged. Example at cost 3: 150 %, so 180 damage becomes 270; integer division
        // truncates, so 170 at cost 2 (125 %) becomes 212. Cost 1 gives 100 %, which is why
        // monster abilities keep their written values.
        int magnitudePct = 100 + 25 * (cost - 1);
        return new AbilityDef
        {
            Target = target,
            Damage = damage * magnitudePct / 100,
            Radius = radius,
            Heal = heal * magnitudePct / 100,
            Shield = shield * magnitudePct / 100,
            HealRadius = healRadius,
            AllyCount = allies,
            StunTicks = stunTicks,
            BlindTicks = blindTicks,
            Burn = burn,
            AttackSpeedPct = asPct,
            BuffTicks = buffTicks,
            Leap = leap,
            Cleanse = cleanse,
            ReflectPct = reflectPct,
            DrainMana = drain,
        };
    }

    // Raccourcis de ciblage, pour rendre chaque table d'aptitude lisible d'un coup d'œil.
    private const TargetRule Cur = TargetRule.CurrentTarget;
    /// <summary>
    /// The constants are only aliases for TargetRule values, used to keep the ability tables short.
    /// </summary>
    private const TargetRule Far = TargetRule.FarthestEnemy;
    private const TargetRule Low = TargetRule.LowestHpEnemy;
    private const TargetRule Self = TargetRule.Self;
    private const TargetRule Ally = TargetRule.LowestHpAlly;
    /// <summary>
    /// So stunTicks: Sec is one second, and the blindTicks: 40 used below is two seconds.
    /// </summary>
    private const int Sec = 20; // une seconde, en ticks

    public static readonly IReadOnlyList<CreatureDef> Heroes = BuildHeroes();
    public static readonly IReadOnlyList<CreatureDef> Monsters = BuildMonsters();
    /// <summary>
    /// Heroes take indices 0–23 and the eight monsters 24–31, in the order they are written.
    /// </summary>
    public static readonly IReadOnlyList<CreatureDef> All = Concat(Heroes, Monsters);

    /// <summary>
    /// Arguments are positional: id, cost, origin, role, base ability, then key and ability of form
    /// A, key and ability of form B, then the awakened key. Every hero passes its own cost to each
    /// of its three Ab calls, so all of its abilities share one magnitude scale. Each origin holds
    /// four heroes with four distinct roles.
    /// </summary>
    private static List<CreatureDef> BuildHeroes() =>
    [
        // ===== Aubeval (lumière·ordre) — 4 =====
        Hero("pip", 1, Origin.Aubeval, Role.Guardian,
            Ab(1, Self, shield: 300),
            "bastion", Ab(1, Self, shield: 380, buffTicks: 80, reflectPct: 20),
            "porte_etendard", Ab(1, Ally, shield: 220, allies: 3),
            "paladin_aube", hpPctA: 110),
        Hero("rosa", 2, Origin.Aubeval, Role.Archer,
            Ab(2, Cur, damage: 170, radius: 1),
            "tireuse_elite", Ab(2, Far, damage: 260),
            "pluie_carreaux", Ab(2, Cur, damage: 130, radius: 2),
            "capitaine_garde"),
        Hero("elinor", 3, Origin.Aubeval, Role.Blade,
            Ab(3, Far, damage: 180, stunTicks: Sec, leap: true),
            "championne", Ab(3, Low, damage: 300, leap: true),
            "lame_du_roi", Ab(3, Self, damage: 170, radius: 1),
            "reine_chevaliere"),
        Hero("aube", 4, Origin.Aubeval, Role.Priest,
            Ab(4, Ally, heal: 180, allies: 9, cleanse: true),
            "sainte", Ab(4, Ally, heal: 260, allies: 3, cleanse: true),
            "inquisitrice", Ab(4, Cur, damage: 160, radius: 2, blindTicks: 40),
            "voix_du_soleil"),

        // ===== Sylvanie (nature·vie) — 4 =====
        Hero("lila", 1, Origin.Sylvanie, Role.Archer,
            Ab(1, Cur, damage: 150, radius: 1),
            "oeil_faucon", Ab(1, Far, damage: 230),
            "fleches_ronces", Ab(1, Cur, damage: 110, radius: 1, stunTicks: 10),
            "gardienne_sentiers"),
        Hero("fougere", 2, Origin.Sylvanie, Role.Priest,
            Ab(2, Ally, heal: 220, healRadius: 2),
            "grand_chene", Ab(2, Self, shield: 450),
            "murmure_betes", Ab(2, Cur, damage: 160, stunTicks: 20),
            "coeur_foret", hpPctA: 120),
        Hero("saule", 3, Origin.Sylvanie, Role.Shadow,
            Ab(3, Low, damage: 220, leap: true),
            "vent_automne", Ab(3, Low, damage: 160, asPct: 50, buffTicks: 60, leap: true),
            "epine", Ab(3, Cur, damage: 140, burn: true),
            "ombre_des_saules"),
        Hero("ylvane", 5, Origin.Sylvanie, Role.Arcanist,
            Ab(5, Cur, damage: 160, radius: 2, stunTicks: 30),
            "printemps", Ab(5, Ally, heal: 260, allies: 9),
            "hiver", Ab(5, Cur, damage: 140, radius: 3, stunTicks: 40),
            "mere_des_saisons"),

        // ===== Fer (outil·précision) — 4 =====
        Hero("brokk", 1, Origin.Fer, Role.Blade,
            Ab(1, Cur, damage: 140, stunTicks: 20),
            "briseur", Ab(1, Cur, damage: 210),
            "tourne_marteau", Ab(1, Self, damage: 120, radius: 1),
            "seigneur_enclume"),
        Hero("tordin", 2, Origin.Fer, Role.Guardian,
            Ab(2, Self, shield: 280, healRadius: 1),
            "rempart", Ab(2, Self, shield: 480),
            "belier", Ab(2, Cur, damage: 150, stunTicks: 30, leap: true),
            "porte_montagne", hpPctA: 115),
        Hero("gunda", 3, Origin.Fer, Role.Archer,
            Ab(3, Cur, damage: 170, radius: 1),
            "mortier", Ab(3, Far, damage: 200, radius: 1),
            "mitraille", Ab(3, Cur, damage: 120, radius: 2),
            "maitresse_artilleuse"),
        Hero("runar", 4, Origin.Fer, Role.Arcanist,
            Ab(4, Cur, damage: 150, radius: 2),
            "rune_garde", Ab(4, Ally, shield: 260, allies: 4),
            "rune_feu", Ab(4, Cur, damage: 140, radius: 2, burn: true),
            "gardien_runes"),

        // ===== Horde (sang·force) — 4 =====
        Hero("grik", 1, Origin.Horde, Role.Shadow,
            Ab(1, Low, damage: 170, leap: true),
            "coupe_jarret", Ab(1, Low, damage: 130, burn: true, leap: true),
            "pilleur", Ab(1, Low, damage: 220, leap: true),
            "roi_des_voleurs"),
        Hero("krug", 2, Origin.Horde, Role.Blade,
            Ab(2, Self, heal: 120, asPct: 60, buffTicks: 80),
            "tempete_haches", Ab(2, Self, damage: 150, radius: 1),
            "indestructible", Ab(2, Self, heal: 300),
            "rage_incarnee"),
        Hero("zula", 3, Origin.Horde, Role.Priest,
            Ab(3, Ally, heal: 200, allies: 3, asPct: 30, buffTicks: 60),
            "esprits_ancetres", Ab(3, Ally, shield: 240, allies: 3),
            "malediction", Ab(3, Cur, damage: 120, radius: 2, blindTicks: 40),
            "voix_ancetres"),
        Hero("gorbash", 4, Origin.Horde, Role.Guardian,
            Ab(4, Self, radius: 2, shield: 320, stunTicks: 20),
            "montagne", Ab(4, Self, shield: 560),
            "tambour_guerre", Ab(4, Ally, heal: 0, allies: 9, asPct: 40, buffTicks: 80),
            "khan_horde", hpPctA: 120),

        // ===== Ossuaire (os·vide) — 4 =====
        Hero("tibia", 1, Origin.Ossuaire, Role.Priest,
            Ab(1, Ally, heal: 200, shield: 100),
            "croque_mort", Ab(1, Ally, heal: 300),
            "sonneur_peur", Ab(1, Cur, damage: 90, radius: 2, blindTicks: 40),
            "gardien_seuil"),
        Hero("lueur", 2, Origin.Ossuaire, Role.Shadow,
            Ab(2, Far, damage: 200, leap: true),
            "ame_errante", Ab(2, Low, damage: 240, leap: true),
            "flamme_froide", Ab(2, Far, damage: 150, stunTicks: 20, leap: true),
            "lanterne_ames"),
        Hero("osric", 3, Origin.Ossuaire, Role.Blade,
            Ab(3, Cur, damage: 200),
            "revenant", Ab(3, Self, heal: 320),
            "faucheur", Ab(3, Self, damage: 170, radius: 1),
            "seigneur_tertres"),
        Hero("morwen", 5, Origin.Ossuaire, Role.Arcanist,
            Ab(5, Cur, damage: 180, radius: 2, stunTicks: 20),
            "necromancienne", Ab(5, Cur, damage: 230, radius: 2, drain: true),
            "reine_glaces", Ab(5, Cur, damage: 150, radius: 3, stunTicks: 40),
            "imperatrice_outre_tombe"),

        // ===== Cendres (feu·ruine) — 4 =====
        Hero("etincelle", 1, Origin.Cendres, Role.Arcanist,
            Ab(1, Cur, damage: 160, burn: true),
            "dragonne_braise", Ab(1, Cur, damage: 130, radius: 1, burn: true),
            "dragonne_cendre", Ab(1, Cur, damage: 120, blindTicks: 40),
            "flamme_primordiale"),
        Hero("vyrr", 2, Origin.Cendres, Role.Shadow,
            Ab(2, Low, damage: 210, leap: true),
            "ecaille_feu", Ab(2, Low, damage: 170, burn: true, leap: true),
            "croc_venimeux", Ab(2, Low, damage: 260, leap: true),
            "champion_draconide"),
        Hero("zephyr", 4, Origin.Cendres, Role.Archer,
            Ab(4, Far, damage: 190, radius: 1, burn: true),
            "tempete", Ab(4, Far, damage: 170, radius: 1, stunTicks: 20),
            "soleil", Ab(4, Far, damage: 260, radius: 1, burn: true),
            "reine_des_cieux"),
        Hero("ignar", 5, Origin.Cendres, Role.Guardian,
            Ab(5, Cur, damage: 170, radius: 2, shield: 300, burn: true),
            "volcan", Ab(5, Cur, damage: 210, radius: 2, burn: true),
            "tresor", Ab(5, Self, shield: 600),
            "roi_dragon", hpPctB: 115),
    ];

    /// <summary>
    /// Only Hp and Ad grow with cost, by 18 % per step: at cost 5 the factor is 172, so a Guardian
    /// gets 760·172/100 = 1307 HP and 46·172/100 = 79 AD after truncation. The HpPct and AdPct
    /// percentages of forms A and B are stored on the forms, not applied here; the base form keeps
    /// the hero's id as its key.
    /// </summary>
    private static CreatureDef Hero(
        string id,
        int cost,
        Origin race,
        Role cls,
        AbilityDef ability,
        string aKey,
        AbilityDef aAbility,
        string bKey,
        AbilityDef bAbility,
        string awakened,
        int hpPctA = 100,
        int adPctA = 100,
        int hpPctB = 100,
        int adPctB = 100,
        int rangeBonus = 0)
    {
        // Reading the dictionary with the indexer throws for any role without an entry.
        var b = ClassBase[cls];
        int stat = 100 + 18 * (cost - 1);

        int hp = b.Hp * stat / 100;
        int ad = b.Ad * stat / 100;
        ExploitKind exploit = ClassExploit[cls];

        return new CreatureDef
        {
            Id = id,
            Cost = cost,
            Origin = race,
            Role = cls,
            Hp = hp,
            Ad = ad,
            AttackSpeed = b.As,
            Range = b.Range + rangeBonus,
            Armor = b.Armor,
            MagicResist = b.Mr,
            StartMana = b.StartMana,
            MaxMana = b.MaxMana,
            Base = new FormDef { Key = id, Ability = ability },
            A = new FormDef { Key = aKey, HpPct = hpPctA, AdPct = adPctA, Ability = aAbility },
            B = new FormDef { Key = bKey, HpPct = hpPctB, AdPct = adPctB, Ability = bAbility },
            AwakenedKey = awakened,
            Exploit = exploit,
            ExploitTarget = ExploitTarget(exploit, cost),
        };
    }

    /// <summary>
    /// Monsters take their raw stats directly rather than deriving them from a role base, and are
    /// fixed at cost 1 with origin Wild and role Beast. The same AbilityDef and id serve all three
    /// forms and the awakened key, so switching form changes nothing for a monster. The Kills
    /// exploit has a target of 999.
    /// </summary>
    private static CreatureDef Monster(
        string id,
        int hp,
        int ad,
        int aspd,
        int range,
        int startMana,
        int maxMana,
        AbilityDef ability)
    {
        return new CreatureDef
        {
            Id = id,
            Cost = 1,
            Origin = Origin.Wild,
            Role = Role.Beast,
            Monster = true,
            Hp = hp,
            Ad = ad,
            AttackSpeed = aspd,
            Range = range,
            Armor = 20,
            MagicResist = 20,
            StartMana = startMana,
            MaxMana = maxMana,
            Base = new FormDef { Key = id, Ability = ability },
            A = new FormDef { Key = id, Ability = ability },
            B = new FormDef { Key = id, Ability = ability },
            AwakenedKey = id,
            Exploit = ExploitKind.Kills,
            ExploitTarget = 999,
        };
    }

    // Les 8 Monstres rapportés au prix d'un coût-1 : HP 420–800, AD 30–50, aspd 60–85.
    // Armor/MagicResist fixes à 20.
    private static List<CreatureDef> BuildMonsters() =>
    [
        Monster("braisou", 420, 38, 70, 3, 0, 60, Ab(1, Cur, damage: 140)),
        Monster("charbonnet", 500, 46, 75, 1, 20, 70, Ab(1, Cur, damage: 130)),
        Monster("tetou", 650, 36, 60, 1, 40, 90, Ab(1, Self, shield: 220)),
        Monster("fleurette", 480, 30, 65, 3, 30, 80, Ab(1, Ally, heal: 200)),
        Monster("zipzip", 420, 50, 85, 1, 0, 50, Ab(1, Cur, damage: 140)),
        Monster("coraline", 560, 32, 65, 3, 40, 90, Ab(1, Ally, shield: 220)),
        Monster("souchon", 800, 46, 60, 1, 50, 100, Ab(1, Self, damage: 110, radius: 1, heal: 140)),
        Monster("zappie", 620, 42, 70, 2, 30, 80, Ab(1, Cur, damage: 140, stunTicks: 20)),
    ];

    /// <summary>
    /// Creates a new list holding a's entries, then b's, so All's order is Heroes followed by
    /// Monsters.
    /// </summary>
    private static List<CreatureDef> Concat(IReadOnlyList<CreatureDef> a, IReadOnlyList<CreatureDef> b)
    {
        var all = new List<CreatureDef>(a);
        all.AddRange(b);
        return all;
    }

    /// <summary>Index stable d'une créature (Héros puis Monstre) dans <see cref="All"/>.</summary>
    private static readonly Dictionary<string, int> IndexById = BuildIndex();

    /// <summary>
    /// Maps only creature ids, not form or awakened keys, so IndexOf("bastion") is -1. A repeated
    /// id would silently keep its later index; the ids written in these tables are all distinct.
    /// </summary>
    private static Dictionary<string, int> BuildIndex()
    {
        var map = new Dictionary<string, int>();
        for (int i = 0; i < All.Count; i++)
        {
            map[All[i].Id] = i;
        }
        return map;
    }

    /// <summary>
    /// Example: IndexOf("pip") is 0 and IndexOf("braisou") is 24. A null id makes TryGetValue throw
    /// ArgumentNullException rather than return -1.
    /// </summary>
    public static int IndexOf(string id)
    {
        // Unknown ids give -1, which Pool and SeasonDef.Validate test for; Get throws on them instead.
        return IndexById.TryGetValue(id, out int index) ? index : -1;
    }

    /// <summary>
    /// Relies on IndexOf's -1 sentinel, so any id missing from IndexById raises an
    /// ArgumentException that names the id.
    /// </summary>
    public static CreatureDef Get(string id)
    {
        int index = IndexOf(id);
        if (index < 0) throw new ArgumentException("Créature inconnue : " + id, nameof(id));
        return All[index];
    }
}
