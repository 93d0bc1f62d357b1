using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The roster saved beside the save: a header and fifteen places, each with room for a record.
/// </summary>
public static class RosterRules
{
    /// <summary>The places in it.</summary>
    public const int Slots = 15;

    /// <summary>The saved size of a record.</summary>
    public const int RecordBytes = 10232;

    /// <summary>The header before the records.</summary>
    public const int HeaderBytes = 0x78;

    /// <summary>The places with something in them, in order.</summary>
    public static IReadOnlyList<int> Listed(IRoster roster) =>
        Enumerable.Range(0, Slots).Where(s => roster.Places[s] != 0).ToList();

    /// <summary>The first place free, or -1 when the roster is as full as it gets.</summary>
    public static int FreeSlot(IRoster roster) => Array.IndexOf(roster.Places, 0);

    /// <summary>Sets every value of the header back to zero and writes the header.</summary>
    public static void ResetToInn(IRoster roster)
    {
        // Only the values are zeroed here, and the places are left as they are. Clearing comes
        // before the write so the header written holds the zeros.
        Array.Clear(roster.Values);
        roster.WriteHeader();
    }

    /// <summary>The offset of the record in a place.</summary>
    public static int PlaceOf(int slot) => HeaderBytes + RecordBytes * slot;
}
