/*
 * Serializable data holders for server replies. They cover the player profile and season rewards,
 * the matchmaking season and queue, the per-round game state, combat replays and round results,
 * the hero and chest collection, and the leaderboard. ActionResult, CollectionResult and
 * ChestOpenResult pair a payload with an error string, and RoundResult pairs a round with a state.
 * Only SeasonDto.HasNews and StateDto.Over hold logic; everything else is fields. Most collections
 * start empty on construction, but a few have no initializer and stay null until filled.
 */
using System;
using System.Collections.Generic;

namespace Mibera.Client
{
    // Miroir des DTO C# du serveur — mêmes noms de champs.

    /// <summary>Profil du joueur.</summary>
    [Serializable] public sealed class ProfileDto
    {
        public string id, name, league;
        public int points;
        /// <summary>Plancher du palier courant.</summary>
        public int leagueFloor;
        /// <summary>Plancher du palier suivant.</summary>
        public int nextFloor;
        public int wins, losses, draws;
        public int season;
        /// <summary>Meilleur rang de la saison passée (vide si aucune).</summary>
        public string seasonBest;
        /// <summary>
        /// Has no initializer, so it is null on a newly constructed profile.
        /// </summary>
        public SeasonRewardDto seasonReward;
    }

    /// <summary>Récompense d'une saison révolue.</summary>
    [Serializable] public sealed class SeasonRewardDto
    {
        public int number, pointsBefore, pointsAfter;
        public string best, leagueAfter;
        public List<string> chests = new List<string>();
        public List<string> cosmetics = new List<string>();
    }

    /// <summary>
    /// Saison du matchmaking : pool actif de héros et d'augments, et dernière rotation.
    /// </summary>
    [Serializable] public sealed class SeasonDto
    {
        /// <summary>
        /// rule counts as news whenever it is non-null and non-empty, even if every rotation list
        /// is empty.
        /// </summary>
        public string id, rule;
        public int number, version;
        /// <summary>Instants de la saison, exprimés en UTC.</summary>
        public DateTime startUtc, endUtc, serverNowUtc;
        /// <summary>Identifiants des héros du pool actif.</summary>
        public List<string> activeHeroes;
        /// <summary>Augments du pool actif.</summary>
        public List<string> activeAugments;
        /// <summary>Héros mis en avant cette saison.</summary>
        public List<string> featured = new List<string>();
        /// <summary>Nouveautés.</summary>
        public List<string> newHeroes = new List<string>();
        /// <summary>Entrées/sorties à la dernière rotation.</summary>
        public List<string> heroesIn = new List<string>(), heroesOut = new List<string>();
        /// <summary>
        /// These lists, with heroesIn, heroesOut, featured and newHeroes, feed HasNews, which is
        /// true when any of them has an entry or rule is set. activeHeroes and activeAugments are
        /// not checked. HasNews reads Count on all six lists, so each must be non-null when it is
        /// called.
        /// </summary>
        public List<string> augmentsIn = new List<string>(), augmentsOut = new List<string>();
        public string ruleOrigin;

        /// <summary>Il y a quelque chose à annoncer sur la rotation.</summary>
        public bool HasNews => !string.IsNullOrEmpty(rule) || featured.Count > 0 || newHeroes.Count > 0
            || heroesIn.Count > 0 || heroesOut.Count > 0 || augmentsIn.Count > 0 || augmentsOut.Count > 0;
    }

    [Serializable] public sealed class ClaimDto
    {
        public string result;
        public ProfileSummaryDto account, other;
    }

    [Serializable] public sealed class ProfileSummaryDto
    {
        public string name, league;
        public int points, games, heroes, ecus;
    }

    [Serializable] public sealed class NameResult
    {
        public string result;
        public ProfileDto profile;
    }

    /// <summary>Ticket de matchmaking : le matchmaking est asynchrone.</summary>
    [Serializable] public sealed class QueueTicket
    {
        public string ticketId;
    }

    /// <summary>État d'un ticket.</summary>
    [Serializable] public sealed class QueueStatus
    {
        public string status;
        public string token;
        public long waitedMs;
        public int found;
        public int size;
    }

    [Serializable] public sealed class UnitDto
    {
        public int id;
        public string creature;
        public string branch;
        public int stars;
        public int exploit;
        public int exploitTarget;
        public List<int> items = new List<int>();
        public bool pending;
        public int sellValue;
        public bool awakened;
    }

    [Serializable] public sealed class BoardSlotDto
    {
        public UnitDto unit;
        public int col, row;
    }

    [Serializable] public sealed class MeDto
    {
        public int hp, gold, level, xp, xpToNext, streak;
        public string league;
        public string name;
        /// <summary>Tirage des augments proposés — absent hors manche d'augment.</summary>
        public List<string> augmentOffer;
        public int carouselPick;
        public List<UnitDto> bench = new List<UnitDto>();
        public List<BoardSlotDto> board = new List<BoardSlotDto>();
        public List<string> shop = new List<string>();
        public List<int> shopRemaining = new List<int>();
        public List<int> items = new List<int>();
        public List<string> augments = new List<string>();
        /// <summary>
        /// Keyed by string with int values; starts empty.
        /// </summary>
        public Dictionary<string, int> traitBonus = new Dictionary<string, int>();
    }

    [Serializable] public sealed class CarouselDto
    {
        public string creature;
        public int item;
    }

    [Serializable] public sealed class PlayerDto
    {
        public int seat;
        public int points;
        public int hp, level, placement, streak;
        public string name;
        public string league;
        public bool alive, me, opponent;
    }

    [Serializable] public sealed class BoardEntryDto
    {
        /// <summary>
        /// Board entries name their fields unitId and creatureId, where UnitDto uses id and
        /// creature. Code that converts between the two must map them by hand.
        /// </summary>
        public int unitId, stars, col, row;
        public string creatureId;
        public string branch;
        public List<int> items = new List<int>();
        public bool awakened;
    }

    [Serializable] public sealed class OpponentDto
    {
        public int seat, hp, gold, level, streak, points;
        public bool ghost;
        public bool monsters;
        public string league;
        public string name;
        /// <summary>
        /// Starts empty on construction.
        /// </summary>
        public List<BoardEntryDto> board = new List<BoardEntryDto>();
    }

    /// <summary>Variation de cote, manche classée seulement.</summary>
    [Serializable] public sealed class RatingChangeDto
    {
        public int pointsBefore, pointsAfter;
        public string leagueBefore, leagueAfter;
    }

    [Serializable] public sealed class StateDto
    {
        public int round;
        public int stage;
        public int roundInStage;
        public int placement;
        public int myIndex;
        public int mySeat;
        public int resultsCount;
        public long remainingMs;
        public string kind;
        public List<CarouselDto> carousel = new List<CarouselDto>();
        public List<PlayerDto> players = new List<PlayerDto>();

        /// <summary>Durée de la planification en cours.</summary>
        public long planningMs;

        /// <summary>Phase sérialisée : Planning, Battle, Results ou Over.</summary>
        public string phase;
        /// <summary>
        /// True when phase is exactly the string Over, compared case-sensitively, or when alive is
        /// false. bool fields default to false, so a StateDto whose alive was never set reports
        /// Over.
        /// </summary>
        public bool Over => phase == "Over" || !alive;

        /// <summary>Progression de collection accordée à la manche.</summary>
        public ChestAwardDto chests;

        /// <summary>
        /// Also drives Over: false here makes Over true whatever phase holds.
        /// </summary>
        public bool alive;

        /// <summary>Partie classée.</summary>
        public bool ranked;

        /// <summary>Le joueur est déjà prêt.</summary>
        public bool ready;

        /// <summary>Manche du tutoriel.</summary>
        public bool tutorial;

        /// <summary>
        /// me and opponent have no initializer and are null unless filled.
        /// </summary>
        public MeDto me;
        public OpponentDto opponent;

        /// <summary>Variation de cote de la manche qui se termine, s'il y en a une.</summary>
        public RatingChangeDto ratingChange;
    }

    [Serializable] public sealed class ChestAwardDto
    {
        public int lost;
        public List<string> won = new List<string>();
    }

    [Serializable] public sealed class ActionResult
    {
        public StateDto state;
        public string error;
    }

    // ========================================================================
    //  Combat
    // ========================================================================

    [Serializable] public sealed class ReplayUnitDto
    {
        public int id;
        /// <summary>
        /// An int, like RoundDto.team and RoundDto.winner.
        /// </summary>
        public int team;
        public int stars;
        public int maxHp;
        public int maxMana;
        public string creatureId;
        public string branch;
        public bool awakened;
    }

    /// <summary>
    /// Replay du combat : unités, frames et événements.
    /// </summary>
    [Serializable] public sealed class ReplayDto
    {
        /// <summary>
        /// units, frames and events all start empty. frames and events hold raw int arrays with no
        /// named fields declared here.
        /// </summary>
        public List<ReplayUnitDto> units = new List<ReplayUnitDto>();
        public List<int[]> frames = new List<int[]>();
        public List<int[]> events = new List<int[]>();
    }

    [Serializable] public sealed class LootDto
    {
        public int gold;
        public List<int> items = new List<int>();
    }

    [Serializable] public sealed class RoundDto
    {
        public int round;
        public int team;
        public int winner;
        public int ticks;
        /// <summary>
        /// Holds two entries on construction.
        /// </summary>
        public int[] damage = new int[2];
        public List<int> eliminated = new List<int>();
        public List<int> awakened = new List<int>();
        public LootDto loot;
        public ReplayDto replay;
        public bool ghost;
    }

    [Serializable] public sealed class RoundResult
    {
        public RoundDto round;
        public StateDto state;
    }

    // ========================================================================
    //  Collection (héros, coffres)
    // ========================================================================

    [Serializable] public sealed class ChestDto
    {
        public int slot;
        public string kind;
        public string state;
        /// <summary>
        /// Both are long millisecond counts, so the elapsed part of a chest's timer is durationMs -
        /// remainingMs.
        /// </summary>
        public long remainingMs;
        public long durationMs;
    }

    [Serializable] public sealed class HeroCardDto
    {
        public string id;
        public int cost;
        public int level;
        public int cards;
        public int cardsNeeded;
        public int ecusNeeded;
        /// <summary>
        /// Defaults to true, so a card built without this field set counts as active.
        /// </summary>
        public bool active = true;
    }

    [Serializable] public sealed class CollectionDto
    {
        public int ecus;
        public int cap;
        public int maxLevel;
        public int bonusPerLevel;
        public int slots;
        public int mail;
        /// <summary>
        /// Has no initializer and is null until filled, unlike chests and heroes below.
        /// </summary>
        public int[] odds;
        public List<ChestDto> chests = new List<ChestDto>();
        public List<HeroCardDto> heroes = new List<HeroCardDto>();
    }

    [Serializable] public sealed class CollectionResult
    {
        public string error;
        public CollectionDto collection;
    }

    [Serializable] public sealed class ChestOpenResult
    {
        public string error;
        public int ecus;
        public CollectionDto collection;
        /// <summary>
        /// Starts empty; each Card pairs a hero id string with a count.
        /// </summary>
        public List<Card> cards = new List<Card>();

        [Serializable] public sealed class Card
        {
            public string hero;
            public int count;
        }
    }

    // ========================================================================
    //  Classement
    // ========================================================================

    [Serializable] public sealed class LeaderboardDto
    {
        /// <summary>
        /// Kept apart from top, so the player's rank is available even when no Row has me set.
        /// </summary>
        public int myRank;
        public List<Row> top = new List<Row>();

        [Serializable] public sealed class Row
        {
            public int rank;
            public int points;
            public string name;
            public string league;
            public bool me;
        }
    }
}
