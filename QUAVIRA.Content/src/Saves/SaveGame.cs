using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;

using QUAVIRA;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// A save game, as read off disk, ready to unpack into an in game state.
/// </summary>
public sealed record SaveGame(
    string Description,
    string DateText,
    int Spoke,
    IReadOnlyList<int> PartySlots,
    IReadOnlyList<int> BannerLeaders,
    int Steered,
    int CameraMan,
    IReadOnlyList<Vec3> CameraRotation,
    bool OwnCamera,
    uint WorldClockSeconds,
    IReadOnlyList<SavedMember> Members)
{
    /// <summary>The level left behind.</summary>
    public LevelSegment? Segment { get; init; }

    /// <summary>The world state bytes.</summary>
    public IReadOnlyList<byte> WorldStates { get; init; } = [];

    /// <summary>The pending level changes.</summary>
    public IReadOnlyList<int> NextOrder { get; init; }

    /// <summary>
    /// The scripted npc stop clock.
    /// </summary>
    public int? NpcStopTime { get; init; }

    /// <summary>Six action slots.</summary>
    public IReadOnlyList<int> ReadyModes { get; init; } = new int[6];

    /// <summary>Six payloads, normally zero.</summary>
    public IReadOnlyList<int> ReadyData { get; init; } = new int[6];

    /// <summary>Six targets.</summary>
    public IReadOnlyList<int> ReadyTargets { get; init; } = new int[6];

    /// <summary>The lantern and torch ring.</summary>
    public TorchLights Torches { get; init; } = new();

    /// <summary>The spell sources good for light.</summary>
    public TorchLights SpellLights { get; init; } = new();

    /// <summary>Six numbers.</summary>
    public IReadOnlyList<int> CombatIds { get; init; } = new int[6];

    /// <summary>Six numbers.</summary>
    public IReadOnlyList<int> LatchedProps { get; init; } = new int[6];

    /// <summary>The level index each avatar walked into last.</summary>
    public IReadOnlyList<int> InspectLevels { get; init; } = new int[6];

    /// <summary>The trap record index each avatar paid its toll into.</summary>
    public IReadOnlyList<int> InspectTraps { get; init; } = new int[6];

    /// <summary>One reading per party seat, the tag the spirit eye reports.</summary>
    public IReadOnlyList<int> SpiritEye { get; init; } = new int[6];

    /// <summary>One status per monster spawn.</summary>
    public IReadOnlyList<short> NpcStatus { get; init; }

    /// <summary>The mind state of every spawn in raw bit order.</summary>
    public IReadOnlyList<uint> NpcMindBits { get; init; } = new uint[160];

    /// <summary>
    /// The portal state. It has no initializer, unlike the list and light members beside it, so a
    /// save built without setting it keeps the default value of PortalState. It also takes part in
    /// the record's generated equality, so two saves compare equal only when their portal states
    /// compare equal too.
    /// </summary>
    public PortalState Portals { get; init; }

    /// <summary>Every fountain's remaining cooldown.</summary>
    public IReadOnlyList<int> FountainTimers { get; init; } = [];

    /// <summary>The whole roster stream.</summary>
    public byte[] Roster { get; init; }
}
