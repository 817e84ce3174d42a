/*
 * Drives a Match from outside: each round, every living player's bot plans, EndPlanning resolves
 * the round, and the loop stops once the phase leaves Planning; the winner and all players then
 * print by placement.
 */
using Evolve.Sim;

// Une partie de 6 bots jusqu'au bout : graine en argument (42 par défaut).
ulong seed = args.Length > 0 ? ulong.Parse(args[0]) : 42;
var match = new Match(seed, 6);
var bots = new SimpleBot[match.Players.Length];
// Bot seeds are seed × 1000 + index + 1, so seed 42 gives seeds 42001 to 42006.
for (int i = 0; i < bots.Length; i++)
    bots[i] = new SimpleBot(seed * 1000 + (ulong)i + 1);

while (match.Phase == MatchPhase.Planning)
{
    for (int i = 0; i < bots.Length; i++)
        if (match.Players[i].Alive) bots[i].Plan(match, i);
    var round = match.EndPlanning();
    if (round.Eliminated.Count > 0)
        Console.WriteLine($"round {round.Round}: eliminated {string.Join(", ", round.Eliminated)}");
}

Console.WriteLine($"over after {match.Round} rounds, winner: player {match.Winner}");
foreach (var p in match.Players.OrderBy(p => p.Placement))
    Console.WriteLine($"place {p.Placement}: player {p.Index} (hp {p.Hp}, level {p.Level})");
