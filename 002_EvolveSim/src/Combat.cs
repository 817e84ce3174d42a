using System.Collections.Generic;

namespace Evolve.Sim
{
    /// <summary>Placement initial d'une unité sur la grille.</summary>
    public sealed class CombatSpawn
    {
        public int Team;
        public Unit Unit;
        public int Cell;
    }

    /// <summary>Compteurs de fin de combat pour une unité ayant participé.</summary>
    public sealed class UnitCombatStats
    {
        public int Kills;
        public int DamageDealt;
        public int DamageTaken;
        public int HealingDone;
        public int Casts;
        public int Saves;
        public int Controls;
        public bool Survived;
        public int GoldEarned;
    }

    /// <summary>Fiche légère d'un héros pour l'affichage du combat.</summary>
    public sealed class ReplayUnit
    {
        public int Id;
        public int Team;
        public string CreatureId;
        public int Stars;
        public Branch Branch;
        public bool Awakened;
        public int MaxHp;
        public int MaxMana;
    }

    /// <summary>
    /// Record du combat pour l'affichage : unités, frames et événements.
    /// Bits de flags : FlagAlive/FlagStunned/FlagBlinded/FlagBurning.
    /// </summary>
    public sealed class Replay
    {
        /// <summary>
        /// Bits may be combined in one flags value.
        /// </summary>
        public const int FlagAlive = 1, FlagStunned = 2, FlagBlinded = 4, FlagBurning = 8;
        /// <summary>Entiers par unité dans une frame.</summary>
        public const int Stride = 5;
        public readonly List<ReplayUnit> Units = new List<ReplayUnit>();
        /// <summary>
        /// Each entry is one sampled frame, in recording order.
        /// </summary>
        public readonly List<int[]> Frames = new List<int[]>();
        public readonly List<CombatEvent> Events = new List<CombatEvent>();
    }

    /// <summary>Résultat d'un combat, le replay éventuel et le hash de l'état final.</summary>
    public sealed class CombatResult
    {
        /// <summary>0 = attaquant, 1 = défenseur, -1 = égalité.</summary>
        public int Winner;
        public int Ticks;
        /// <summary>
        /// Index 0 is the attacker and index 1 the defender, as with Winner; the same holds for
        /// SurvivorStars and SurvivorHp.
        /// </summary>
        public readonly int[] Survivors = new int[2];
        /// <summary>Étoiles totales des survivants de chaque camp.</summary>
        public readonly int[] SurvivorStars = new int[2];
        /// <summary>Vie cumulée des survivants de chaque camp.</summary>
        public readonly int[] SurvivorHp = new int[2];
        /// <summary>Stats par identifiant d'unité.</summary>
        public readonly Dictionary<int, UnitCombatStats> Stats = new Dictionary<int, UnitCombatStats>();
        /// <summary>
        /// Null when no replay was recorded.
        /// </summary>
        public Replay Replay;
        /// <summary>
        /// Hash of the final combat state, used to compare two runs of the same combat.
        /// </summary>
        public ulong Hash;
    }
}
