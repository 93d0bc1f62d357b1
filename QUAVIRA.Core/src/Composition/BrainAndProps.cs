using System.Collections.Generic;

namespace QUAVIRA.Core.Composition;

/// <summary>A creature's brain as arriving from outside:
/// its vars and its waits frozen where the save holds them.</summary>
public sealed record StartingNpcState(
    int ActiveSlot, int Creature, int Number, int Purse,
    IReadOnlyList<short> Stock, IReadOnlyList<int> Prices,
    IReadOnlyList<short> SellList, byte RunState, byte Trade,
    IReadOnlyList<short> Flags, int ByeRange, int IdleSeconds,
    IReadOnlyList<short> Handlers, int YieldMark,
    IReadOnlyList<Physics.NpcAction> Acts,
    IReadOnlyList<(short Member, short Kind,
        short Resume, int MsLeft)> Waits,
    IReadOnlyList<Scripts.WaitEntry> WaitEntries)
{
    /// <summary>Put the brain back as it was found.</summary>
    public void Restore(Physics.Creature c, Scripts.NpcMind mind)
    {
        mind.Purse = Purse;
        Copy(Stock, c.NpcStock);
        Copy(Prices, c.NpcPrices);
        Copy(SellList, mind.SellList);
        mind.RunState = RunState;
        mind.Trade = Trade;
        Copy(Flags, mind.Flags);
        c.NpcByeRange = ByeRange;
        mind.IdleSeconds = IdleSeconds;
        // Only the first 16 handlers are restored; a shorter list leaves the later slots as they
        // were.
        for (int i = 0; i < 16 && i < Handlers.Count; i++)
            mind.Handlers[i] = Handlers[i];
        mind.YieldMark = YieldMark;
        // The count is zeroed first so the saved acts replace the current ones rather than append
        // to them.
        c.NpcActionCount = 0;
        foreach (Physics.NpcAction a in Acts)
            c.NpcActions[c.NpcActionCount++] = a;
        // Cleared first so no wait from the current state survives alongside the saved ones.
        mind.Waits.Clear();
        mind.Waits.TakeEntries(WaitEntries);
        foreach (var w in Waits)
            mind.Waits.Add(new Scripts.ScriptWait
            {
                Member = w.Member, Kind = w.Kind,
                Resume = w.Resume, MsLeft = w.MsLeft
            });
    }

    private static void Copy<T>(
        IReadOnlyList<T> from, T[] to)
    {
        // Copies only as far as the shorter side reaches: extra saved entries are dropped, and
        // target slots beyond the saved count keep their current values.
        for (int i = 0; i < to.Length && i < from.Count; i++)
            to[i] = from[i];
    }
}

/// <summary>
/// A prop as the level would carry it: the model it names,
/// the placement fields set, and the remaining kind fields,
/// zero unless given.
/// </summary>
public sealed record StartingProp(
    int Record, string Name, byte Kind, byte Kind2,
    uint MassBits, short Sound,
    byte Kind3 = 0, short Replacement = 0, short Effect = 0,
    short DragIcon = 0, int SoundRadius = 0);

/// <summary>
/// A model the running program does not have, granted:
/// what a level wanted through its placements, shipped
/// where the registry would otherwise find nothing.
/// </summary>
public sealed record NewProp(
    string ModelName, StartingObject Placed,
    StartingProp Kind);
