using System;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The conjured creatures' slots and the grid places the last summoning filled.
/// </summary>
public sealed class ConjureState
{
    public const int Slots = 10;
    public const int Places = 25;

    /// <summary>
    /// How far the last summoning got through Summoning.Order.
    /// </summary>
    public int PlaceIndex;

    public ConjureState(short[] creature)
    {
        // Creature holds a creature index per slot, and -1 for a slot never filled.
        if (creature.Length != Slots)
            throw new ArgumentException($"{Slots} slots", nameof(creature));
        Creature = creature;
        Turn = new int[Slots];
        Time = new int[Slots];
        // Per grid cell, the creature put there by the last summoning, and 0 for none.
        Placed = new int[Places];
    }

    public short[] Creature { get; }
    public int[] Turn { get; }
    public int[] Time { get; }
    public int[] Placed { get; }
}
