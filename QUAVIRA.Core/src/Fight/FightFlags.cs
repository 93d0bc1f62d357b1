using System;
using System.Linq;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The fight's saved flags ([MM8IDA]): the vampire drain/heal feedback flags,
/// the no-Merlin gate, the 3072 scripted-kill flags from World State 200, and
/// the 10 conjured Monsters.
/// </summary>
public sealed class FightFlags
{
    private const int KillFlagsFrom = 200;
    private const int WorldStateBytes = 4096;
    private readonly byte[] _states;

    public const int KillFlagCount = 3072;
    public const int ConjuredCount = 10;

    /// <summary>
    /// Fresh flags; <paramref name="worldStates"/> carries a restored save's
    /// World States, else a fresh 4096-byte block is used.
    /// </summary>
    public FightFlags(byte[]? worldStates = null)
    {
        // A passed array is kept, not copied, so WorldStates and KillFlags write into the caller's
        // array. It must hold at least 3272 bytes (200 + 3072), or KillFlags throws when read.
        _states = worldStates ?? new byte[WorldStateBytes];
        // Every conjured slot starts at -1.
        Conjured = [.. Enumerable.Repeat((short)-1, ConjuredCount)];
    }

    /// <summary>
    /// The vampire drain feedback flag ([MM8IDA]).
    /// </summary>
    public bool VampireDrain { get; set; }

    /// <summary>
    /// The vampire heal feedback flag ([MM8IDA]).
    /// </summary>
    public bool VampireHeal { get; set; }

    /// <summary>
    /// The no-Merlin gate ([MM8IDA]).
    /// </summary>
    public bool NoMerlin { get; set; }

    /// <summary>
    /// The 10 conjured Monsters, <c>-1</c> when fresh ([MM8IDA]).
    /// </summary>
    public short[] Conjured { get; }

    /// <summary>
    /// The World States image that backs the scripted kill flags.
    /// </summary>
    public byte[] WorldStates => _states;

    /// <summary>
    /// The scripted-kill flags, <see cref="WorldStates"/>' 3072-entry window
    /// from byte 200.
    /// </summary>
    public ArraySegment<byte> KillFlags
        => new(_states, KillFlagsFrom, KillFlagCount);
}
