using System;

namespace Evolve.Sim;

public static class Leagues
{
    /// Plancher de chaque ligue en points, de Bronze (0) à 1 800.
    public static readonly int[] Floors = { 0, 300, 600, 900, 1200, 1500, 1800 };

    /// Gains selon la place au classement (place → points).
    public static readonly int[] PlacementPoints = { 0, 40, 25, 10, -10, -20, -30 };

    public const int StartPoints = 0;
    public const int StartRating = 1000;
    public const int EloK = 32;
    public const int WinningPlaces = 3;

    public static League FromPoints(int points)
    {
        // Scans from the highest floor down, so the first floor reached is the league. 950 points
        // gives index 3.
        for (int i = Floors.Length - 1; i > 0; i--)
            if (points >= Floors[i])
                return (League)i;
        return League.Bronze;
    }

    /// Plancher de la ligue d'après ; -1 dans la plus haute ligue.
    public static int NextFloor(League league)
    {
        int next = (int)league + 1;
        return next >= Floors.Length ? -1 : Floors[next];
    }

    /// Points après un duel : victoire +30 ; défaite −10 en Bronze et Argent, −20 en Or
    /// et Platine, −25 au-delà ; sinon 0. Jamais sous zéro.
    public static int PointsAfter(int points, GameOutcome outcome)
    {
        League league = FromPoints(points);
        int delta = outcome switch
        {
            GameOutcome.Win => 30,
            GameOutcome.Loss => league switch
            {
                League.Bronze or League.Silver => -10,
                League.Gold or League.Platinum => -20,
                _ => -25
            },
            _ => 0
        };
        return Math.Max(0, points + delta);
    }

    /// Points selon la place : en Bronze et Argent, les pertes sont divisées par deux.
    /// Places hors du barème : ramenées aux bornes. Jamais sous zéro.
    public static int PointsForPlacement(int points, int place)
    {
        // The place is clamped to 1..6, so place 0 earns as much as first and place 9 as much as
        // sixth.
        int delta = PlacementPoints[Math.Max(1, Math.Min(PlacementPoints.Length - 1, place))];
        if (delta < 0 && FromPoints(points) <= League.Silver)
            delta /= 2;
        return Math.Max(0, points + delta);
    }

    /// Rating Elo : K = 32, un nul compte pour 0,5.
    public static int RatingAfter(int rating, int opponent, GameOutcome outcome)
    {
        // Equal ratings expect 0.5, so a win gains 16 and a loss costs 16.
        double expected = 1.0 / (1.0 + Math.Pow(10, (opponent - rating) / 400.0));
        double actual = outcome switch
        {
            GameOutcome.Win => 1.0,
            GameOutcome.Loss => 0.0,
            _ => 0.5
        };
        // Unlike league points, the rating has no floor and can drop below zero.
        return rating + (int)Math.Round(EloK * (actual - expected));
    }

    /// Rating d'un bot fantôme statique, dérivé de sa ligue : 1000 + 150 × ligue.
    public static int BotRating(League league) => StartRating + (int)league * 150;
}
