/*
 * Holds one presence's record: its trade and money numbers, its flags, its sell list and handler
 * words, its wait queue, and a dialogue script that starts empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Core.Scripts;

// What a committed presence is: its numbers, flags, sell list, handlers, waits and the dialogue script its
// conversations execute.
public sealed class NpcMind
{
    public int Number;
    public int Purse;
    public byte RunState;
    public byte Trade;
    public short StockRecord;
    public short ReservedRecord;
    public short SellPercent, BuyPercent;
    public int Present;
    public short[] Flags { get; } = new short[FlagCount];
    public short[] SellList { get; } = new short[SellCount];
    public List<byte> Leaving { get; } = new();
    /// <summary>
    /// Every handler starts at -1 except the tenth and the last, which start at 0.
    /// </summary>
    public short[] Handlers { get; } = new List<short> { -1, -1, -1, -1, -1, -1, -1, -1, -1, 0, -1, -1, -1, -1, -1, -1, 0 }.ToArray();
    public int IdleSeconds = 30;
    public int YieldMark;
    public WaitQueue Waits { get; } = new();

    public DialogueScript Script = new(System.Array.Empty<byte>(), ScriptStrings.Empty, ScriptStrings.Empty);

    public const int FlagCount = 32, HandlerCount = 16, QueueSize = 16, SellCount = 8;
}
