/*
 * Holds a chest's Ecus amount and its Cards as string–int pairs.
 */
namespace Evolve.Sim;

public sealed class ChestContent
{
    public int Ecus;
    public readonly List<KeyValuePair<string, int>> Cards = [];
}
