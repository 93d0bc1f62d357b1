/*
 * Holds one starting party member's entity state as an immutable record. Constructor values cover
 * placement, movement and physics, and optional init-only properties carry the per-load extras.
 * FromTown derives a copy through a with-expression: it resets placement, movement, targets and
 * the load extras, and keeps the member record, group, visibility, model sizes and the fight,
 * animation and attachment data.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace QUAVIRA.Core.Composition;


/// <summary>One starting member's entity state.</summary>
public sealed record StartingMember(
    int Slot,
    Characters.PartyMember Record,
    int Player,
    byte Group,
    byte PartyFollow,
    Vec3 Position,
    Vec3 Angles,
    int AiFlags,
    bool Visible,
    Vec3 WalkGoal,
    Vec3 LastStep,
    float Height,
    float WalkSpeed,
    int Target,
    short Riding,
    short Mount,
    Physics.MoveFlags Flags,
    Physics.MoveFlags2 Flags2,
    Physics.PhysicsState State,
    float FallTime,
    Vec3 ImpulseDirection,
    float ImpulseSpeed,
    short DeathState,
    float ModelLift,
    float ModelRadius
) {
    /// <summary>
    /// Optional. FromTown leaves it unchanged, as it does Animations, Attachments and FrameMotion.
    /// </summary>
    public StartingMemberFight? Fight { get; init; }

    public Creatures.ModelAnimations? Animations { get; init; }

    public Physics.ModelAttachments? Attachments { get; init; }

    public Physics.ModelFrameMotion? FrameMotion { get; init; }

    public byte EyeParts { get; init; }

    /// <summary>
    /// Has five slots, each -1 by default, and FromTown restores the same five-entry list.
    /// </summary>
    public IReadOnlyList<int> SpellMemory { get; init; } = [-1, -1, -1, -1, -1];

    public int VampireBoon { get; init; }

    public int SpecialOperation { get; init; }

    public bool EyesShutAtLoad { get; init; }

    /// <summary>
    /// Empty by default and left unchanged by FromTown.
    /// </summary>
    public IReadOnlyList<(int First, int Second)> ModelSets { get; init; } = [];

    public int Frame { get; init; }

    /// <summary>
    /// Null unless set at load. FromTown sets it back to null, so a town copy carries no callback.
    /// </summary>
    public Action<Physics.Creature>? RestoreMan { get; init; }

    /// <summary>
    /// A copy with placement, movement, targets, frame, spell memory and the per-load
    /// extras cleared; the walk goal keeps only the model lift.
    /// </summary>
    public StartingMember FromTown() => this with {
        Position = default, Angles = default, AiFlags = 0, WalkGoal = new(0, ModelLift, 0),
        LastStep = default, Target = -1, Riding = -1, Mount = -1,
        Flags = Physics.MoveFlags.None, Flags2 = Physics.MoveFlags2.None,
        State = Physics.PhysicsState.None, FallTime = 0, ImpulseDirection = default, ImpulseSpeed = 0,
        RestoreMan = null, Frame = 0, SpellMemory = [-1, -1, -1, -1, -1],
        VampireBoon = 0, SpecialOperation = 0
    };
}
