/*
 * Holds a creature id, an item number and a TakenBy index starting at -1.
 */
namespace Evolve.Sim;

public sealed class CarouselSlot
{
    public string CreatureId = null!;

    public int Item;

    public int TakenBy = -1;
}
