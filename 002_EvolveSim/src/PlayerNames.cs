using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evolve.Sim;

/// <summary>
/// Noms générés pour les ghosts. PURE : le tirage passe par un PRNG injecté.
/// </summary>
public static class PlayerNames
{
    private static readonly string[] FirstNames =
    {
        // 60 prénoms, internationaux.
        "Thomas","Lucas","Hugo","Louis","Emma","Lea","Chloe","Manon","Noah","Liam",
        "Mia","Olivia","Sofia","Mateo","Lucia","Diego","Carla","Pablo","Giulia","Marco",
        "Luca","Chiara","Matteo","Ana","Pedro","Joao","Bruna","Rafael","Gabriel","Yuki",
        "Haruto","Sakura","Ren","Aiko","Sora","Wei","Mei","Jun","Chen","Ming",
        "Lin","Leon","Felix","Lena","Max","Elena","Paul","Nina","Omar","Sara",
        "Kai","Ines","Alex","Sam","Jules","Theo","Nathan","Zoe","Ethan","Lily"
    };

    public const int MinLength = 3;
    public const int MaxLength = 16;
    private static readonly Regex Allowed = new(@"^[\p{L}\p{N}_]+$", RegexOptions.Compiled);

    /// <summary>Nom fabriqué : Prénom + 2 chiffres (70 %), Prénom_1 à 99 (20 %), Prénom + année 2000-2012 (10 %).</summary>
    public static string Generate(Func<int, int> next)
    {
        // next(n) must return a value in 0..n-1, or the array index and the number ranges go out
        // of bounds.
        var first = FirstNames[next(FirstNames.Length)];
        var style = next(10);
        // style 0-6 gives 10 to 99, 7-8 gives _1 to _99, 9 gives 2000 to 2012.
        if (style < 7) return first + (10 + next(90));
        if (style < 9) return first + "_" + (1 + next(99));
        return first + (2000 + next(13));
    }

    /// <summary>Lettres Unicode, chiffres et underscore — longueur comptée en graphèmes.</summary>
    public static bool IsValid(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Length is checked on the trimmed name, counted in text elements, so a combined character
        // counts once.
        var clean = name.Trim();
        var graphemes = new StringInfo(clean).LengthInTextElements;
        return graphemes >= MinLength && graphemes <= MaxLength && Allowed.IsMatch(clean);
    }

    /// <summary>Clé d'unicité : casse ignorée, accents conservés (É ≠ E).</summary>
    public static string Key(string name) => name.Trim().ToUpperInvariant();
}
