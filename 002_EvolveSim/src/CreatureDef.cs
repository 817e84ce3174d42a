/*
 * Holds static creature stats: base attributes plus a Base form and optional A and B forms. Each
 * form scales HP and AD by percent and carries its own ability; Form selects one by branch.
 */
namespace Evolve.Sim;

public sealed class AbilityDef
{
    public TargetRule Target;
    public int Damage;
    public int Radius;
    public int Heal;
    public int Shield;
    public int HealRadius;
    public int StunTicks;
    public int BlindTicks;
    public bool Burn;
    public int AttackSpeedPct;
    public int BuffTicks;
    public bool Leap;
    public bool Cleanse;
    public int ReflectPct;
    public bool DrainMana;
    public int AllyCount = 1;

    /// <summary>
    /// Only Self and LowestHpAlly count; every other rule yields false.
    /// </summary>
    public bool TargetsAllies => Target is TargetRule.Self or TargetRule.LowestHpAlly;
}

public sealed class FormDef
{
    public string Key = null!;
    /// <summary>
    /// 100 leaves the base stat unchanged.
    /// </summary>
    public int HpPct = 100;
    public int AdPct = 100;
    public AbilityDef Ability = null!;
}

public sealed class CreatureDef
{
    public string Id = null!;
    public int Cost;
    public Origin Origin;
    public Role Role;
    public int Hp; public int Ad;
    public int AttackSpeed; public int Range; public int Armor; public int MagicResist;
    public int StartMana; public int MaxMana;
    public FormDef Base = null!;
    public FormDef? A;
    public FormDef? B;
    public string? AwakenedKey;
    public ExploitKind Exploit;
    public int ExploitTarget;
    public bool Monster;
    /// <summary>
    /// Any branch other than A or B returns Base. A and B can be null, so callers get null for a
    /// missing form.
    /// </summary>
    public FormDef? Form(Branch branch) => branch switch
    {
        Branch.B => B,
        Branch.A => A,
        _ => Base
    };
}
