/*
 * Holds the card-collection and chest rules: the card and écu costs of each level upgrade, the
 * level bonus, chest unlock times, which chests a placement earns, and what a chest holds. Open
 * rolls the écus, then draws distinct heroes from Catalog.Heroes through Draw, and finally splits
 * the chest's card total among those heroes. Draw and CostOdds use the same DropWeight values and
 * season filter, so CostOdds shows the odds a free draw uses. Every random result comes from the
 * Rng passed in, so the outcome depends on the order of calls on it.
 */
using System;
using System.Collections.Generic;

namespace Evolve.Sim
{
    /// <summary>
    /// Collection et coffres. Niveaux 1-9, 4 emplacements de coffre.
    /// </summary>
    public static class Collection
    {
        public const int MaxLevel = 9;
        public const int ChestSlots = 4;
        public const int BonusPctPerLevel = 2; // +2% par niveau

        // Cartes requises et écus requis, niveau 1..9 (index niveau).
        private static readonly int[] CardsToNext = { 0, 2, 4, 10, 20, 50, 100, 200, 400 };
        private static readonly int[] EcusToNext = { 0, 5, 20, 50, 150, 400, 1000, 2000, 4000 };

        /// <summary>
        /// Both tables are indexed by the current level, and index 0 is unused. CardsFor(3) is 4,
        /// the cards needed to go from level 3 to 4. Levels below 1 or at MaxLevel and above return
        /// 0.
        /// </summary>
        public static int CardsFor(int level) => level < 1 || level >= MaxLevel ? 0 : CardsToNext[level];
        public static int EcusFor(int level) => level < 1 || level >= MaxLevel ? 0 : EcusToNext[level];
        /// <summary>
        /// The level is clamped to 1..9, then each level above 1 adds 2%: level 5 gives 8, level 12
        /// gives 16, and level 0 gives 0.
        /// </summary>
        public static int BonusPct(int level) => BonusPctPerLevel * (Math.Max(1, Math.Min(MaxLevel, level)) - 1);

        /// <summary>Niveau max d'une carte selon la ligue atteinte.</summary>
        public static int LevelCap(League league) => Math.Min(MaxLevel, 3 + (int)league);

        /// <summary>Durée de déverrouillage en secondes.</summary>
        public static int UnlockSeconds(ChestKind kind) => kind switch
        {
            ChestKind.Wood => 30 * 60,
            ChestKind.Silver => 3 * 3600,
            ChestKind.Gold => 8 * 3600,
            _ => 12 * 3600, // Épique
        };

        // Contenu : cartes au total, héros distincts, écus min, écus max,
        // coût minimum du héros garanti (0 = aucun).
        private static readonly int[,] ChestTable =
        {
            { 8, 2, 20, 40, 0 },
            { 20, 3, 60, 100, 0 },
            { 50, 4, 150, 250, 3 },
            { 120, 5, 400, 600, 5 },
        };

        /// <summary>Poids de tirage par coût : plus un héros coûte cher, plus il est rare.</summary>
        public static int DropWeight(int cost)
        {
            // Costs outside 1..4, including 0 or negatives, fall to the default weight of 3.
            switch (cost)
            {
                case 1: return 40;
                case 2: return 30;
                case 3: return 18;
                case 4: return 9;
                default: return 3;
            }
        }

        /// <summary>
        /// Coffres obtenus selon la place : 1er → Or/Argent/Bois, 2e → Argent/Bois,
        /// 3e → Argent, 4e et au-delà → Bois.
        /// </summary>
        public static List<ChestKind> ChestsForPlacement(int place, Rng rng)
        {
            ChestKind[] placed;
            switch (place)
            {
                case 1: placed = new[] { ChestKind.Gold, ChestKind.Silver, ChestKind.Wood }; break;
                case 2: placed = new[] { ChestKind.Silver, ChestKind.Wood }; break;
                case 3: placed = new[] { ChestKind.Silver }; break;
                // A place of 0 or below earns no chest.
                default: placed = place >= 4 ? new[] { ChestKind.Wood } : Array.Empty<ChestKind>(); break;
            }
            var chests = new List<ChestKind>();
            foreach (ChestKind kind in placed)
            {
                ChestKind actual = kind;
                // A chest that passes rng.Chance(10) moves up one kind. The cap of 3 keeps the
                // value within ChestTable's four rows.
                if (rng.Chance(10)) actual = (ChestKind)Math.Min(3, (int)actual + 1);
                chests.Add(actual);
            }
            return chests;
        }

        public static ChestContent Open(ChestKind kind, Rng rng, SeasonDef season = null)
        {
            // A null season falls back to SeasonDef.Base.
            season = season ?? SeasonDef.Base;
            int k = (int)kind;
            int cardRolls = ChestTable[k, 0];
            int heroCount = ChestTable[k, 1];
            int ecuMin = ChestTable[k, 2], ecuMax = ChestTable[k, 3];
            int guaranteedCost = ChestTable[k, 4];
            // If rng.Next(n) gives 0 to n-1, écus fall within ecuMin..ecuMax inclusive; a Gold
            // chest gives 150 to 250.
            var content = new ChestContent
            {
                Ecus = ecuMin + rng.Next(ecuMax - ecuMin + 1),
            };
            var drawn = new List<CreatureDef>();
            // The guaranteed hero is drawn first, with a minimum cost. Passing drawn as the
            // exclusion list keeps every hero in the chest distinct.
            if (guaranteedCost > 0) drawn.Add(Draw(rng, drawn, guaranteedCost, season));
            while (drawn.Count < heroCount) drawn.Add(Draw(rng, drawn, 1, season));
            int totalWeight = 0;
            // Cheaper heroes weigh more here: cost 1 weighs 5 and cost 5 weighs 1.
            foreach (var creature in drawn) totalWeight += 6 - creature.Cost;
            int extraCards = cardRolls - drawn.Count;
            var shares = new int[drawn.Count];
            int assigned = 0;
            for (int i = 0; i < drawn.Count; i++)
            {
                // Each hero gets 1 card plus a floored share of the rest. Take a Wood chest (8
                // cards) with heroes costing 1 and 3: the weights are 5 and 3, leaving 6 extra
                // cards. That gives 1+30/8=4 and 1+18/8=3, so 7 cards are assigned.
                shares[i] = 1 + (extraCards * (6 - drawn[i].Cost)) / totalWeight;
                assigned += shares[i];
            }
            int j = 0;
            // Cards lost to flooring go out one by one, starting with the first hero. In the Wood
            // example the first hero ends with 5 and the total reaches 8.
            while (assigned < cardRolls)
            {
                shares[j]++;
                j = (j + 1) % drawn.Count;
                assigned++;
            }
            for (int i = 0; i < drawn.Count; i++)
                content.Cards.Add(new KeyValuePair<string, int>(drawn[i].Id, shares[i]));
            return content;
        }

        /// <summary>
        /// The first pass sums the weights of the eligible heroes. The second pass subtracts
        /// weights in the same order until the roll drops below zero. Both passes must use the same
        /// filter, or the roll and the total would not match.
        /// </summary>
        private static CreatureDef Draw(Rng rng, List<CreatureDef> exclude, int minCost, SeasonDef season)
        {
            // Les héros non disponibles pendant la saison sont exclus du tirage.
            int total = 0;
            foreach (var creature in Catalog.Heroes)
                if (creature.Cost >= minCost && !exclude.Contains(creature) && season.IsHeroActive(creature.Id))
                    total += DropWeight(creature.Cost);
            int roll = rng.Next(total);
            foreach (var creature in Catalog.Heroes)
            {
                if (creature.Cost < minCost || exclude.Contains(creature) || !season.IsHeroActive(creature.Id)) continue;
                roll -= DropWeight(creature.Cost);
                if (roll < 0) return creature;
            }
            throw new InvalidOperationException("Tirage impossible");
        }

        /// <summary>Chance exacte de chaque coût sur un tirage libre (en %, index = coût).</summary>
        public static int[] CostOdds(SeasonDef season = null)
        {
            season = season ?? SeasonDef.Base;
            // Totals are indexed directly by cost, so they assume costs from 0 to 5.
            var totals = new int[6];
            int grand = 0;
            foreach (var creature in Catalog.Heroes)
            {
                if (!season.IsHeroActive(creature.Id)) continue;
                totals[creature.Cost] += DropWeight(creature.Cost);
                grand += DropWeight(creature.Cost);
            }
            var percent = new int[6];
            // Each percentage is rounded on its own, so the sum can differ from 100: three equal
            // shares of 33.3 give 99.
            for (int c = 1; c <= 5; c++) percent[c] = (int)Math.Round(100.0 * totals[c] / grand);
            return percent;
        }
    }
}
