/*
 * Shared value types for the simulation: result codes for player actions, combat log entries and
 * their kinds, creature traits, items, augments, leagues, outcomes and cosmetics.
 */
namespace Evolve.Sim;

/// <summary>
/// None means success; the bot compares each match action against it and treats any other value as
/// the cue to stop or try the next step.
/// </summary>
public enum ActionError {
    None,
    NotPlanning,
    InvalidPlayer,
    NotEnoughGold,
    BenchFull,
    BoardFull,
    InvalidCell,
    InvalidSlot,
    UnitNotFound,
    EmptySlot,
    MaxLevel,
    BranchNotPending,
    InvalidBranch,
    InvalidLayout,
    Eliminated,
    NoCarousel,
    NoAugment,
    InvalidItem,
    ItemsFull,
}

public enum AugmentKind {
    Economy,
    Combat,
    Crest,
}

/// <summary>
/// None marks a unit with no chosen branch; the bot sets A then B to simulate each, restoring None
/// before it commits its choice.
/// </summary>
public enum Branch {
    None,
    A,
    B,
}

public enum ChestKind {
    Wood,
    Silver,
    Gold,
    Royal,
}

public struct CombatEvent {
    public int Tick;
    public CombatEventType Type;
    public int Src;
    public int Dst;
    public int Amount;
}

public enum CombatEventType {
    Attack,
    Miss,
    Damage,
    Heal,
    Shield,
    Cast,
    Death,
    Stun,
    Leap,
    Dodge,
    Blind,
    AttackStart,
    Projectile,
    CastStart,
    Crit,
}

public enum CosmeticError {
    None,
    Unknown,
    Owned,
    NotOwned,
    NotEnoughEcus,
    NotForSale,
}

public enum CosmeticKind {
    Portrait,
    Arena,
}

public enum CosmeticRarity {
    Common,
    Rare,
    Epic,
    Legendary,
    Mythic,
}

public enum ExploitKind {
    Kills,
    KillsInOneCombat,
    DamageTaken,
    DamageDealt,
    HealingDone,
    Casts,
    Saves,
    Controls,
    ConsecutiveSurvivals,
    RoundsWonOnBoard,
}

public enum GameOutcome {
    Win,
    Loss,
    Draw,
}

public enum ItemEffect {
    None,
    Lifesteal,
    Burn,
    ManaStart,
    Thorns,
    Regen,
    Crit,
    Shield,
    StunOnHit,
    Rage,
    Revive,
    ManaOnHit,
    SpellCrit,
    Tenacity,
    Splash,
    Execute,
    Heal,
    Blind,
    Taunt,
    Range,
    DoubleCast,
    GoldOnKill,
}

/// <summary>
/// A bot built without an explicit profile uses the Gold profile.
/// </summary>
public enum League {
    Bronze,
    Silver,
    Gold,
    Platinum,
    Diamond,
    Master,
    Legend,
}

public enum MatchPhase {
    Planning,
    Over,
}

public enum Origin {
    Aubeval,
    Sylvanie,
    Fer,
    Horde,
    Ossuaire,
    Cendres,
    /// <summary>
    /// Wild doubles as no origin on a crest augment: the bot matches no unit by origin when the
    /// crest names Wild.
    /// </summary>
    Wild,
}

public enum Role {
    Guardian,
    Blade,
    Archer,
    Arcanist,
    Shadow,
    Priest,
    /// <summary>
    /// Beast likewise stands for no role on a crest augment, so the bot skips role matching then.
    /// </summary>
    Beast,
}

public enum TargetRule {
    CurrentTarget,
    FarthestEnemy,
    LowestHpEnemy,
    Self,
    LowestHpAlly,
}
