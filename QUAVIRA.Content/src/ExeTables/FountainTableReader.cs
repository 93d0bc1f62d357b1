using QUAVIRA.Core.Events;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The init-time fountain list (<c>dd!</c> 6229560..; FUN_0043d7e0), up to <see cref="MostFountains"/>
/// entries of 40 bytes read until one whose first dword is -1. Each entry is object + effect
/// bits, a timer-vector selector, power and rest, followed by the initial timers (Q2).
/// </summary>
public static class FountainTableReader
{
    public const int MostFountains = 32;

    private const uint Table = 6229560;
    private const int EntryBytes = 40;
    private const int End = -1;

    /// <summary>The fountain list, ending at the -1 sentinel.</summary>
    public static Fountain[] Read(ExeImage exe)
    {
        // The reader covers 32×40 = 1280 bytes, so a table without a sentinel stops at 32 entries.
        var reader = exe.ReaderAt(Table, MostFountains * EntryBytes);
        var fountains = new List<Fountain>();
        for (var i = 0; i < MostFountains; i++)
        {
            var id = reader.ReadInt32();
            // For the sentinel only its first dword is read. Nothing after it is consumed.
            if (id == End) break;
            var fountain = new Fountain { Object = id, EffectBits = reader.ReadInt32() };
            // Object through Rest take 16 of the 40 bytes. The timers must fill the other 24 for
            // the next entry to start aligned.
            reader.ReadInt16(); // the timer-vector selector
            fountain.Power = reader.ReadInt16();
            fountain.Rest = reader.ReadInt32();
            for (var t = 0; t < fountain.Timer.Length; t++) fountain.Timer[t] = reader.ReadInt32();
            fountains.Add(fountain);
        }
        return [.. fountains];
    }
}
