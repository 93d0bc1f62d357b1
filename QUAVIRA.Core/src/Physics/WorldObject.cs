using System;
using System.Collections.Generic;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// The world-object layout the physics places and moves.
/// </summary>
public sealed class WorldObject
{
    /// <summary>
    /// Bit 3 of ObjectFlags. Bit 2 (value 4) is ReachesDown; the two are tested independently.
    /// </summary>
    private const byte PropFixedFlag = 8;

    public Vec3 Position;

    /// <summary>
    /// The collision base (object offset 0x2C), read by the wall hit
    /// tests as the object's pivot; <see cref="SetCollisionBase"/> lifts
    /// it by <see cref="ModelLift"/>.
    /// </summary>
    public Vec3 CollisionBase;
    public short TileX;

    /// <summary>
    /// The z cell, -1 with no model data.
    /// </summary>
    public short TileZ = -1;
    public short Leaf = -1;
    public short LeafInterior = -1;
    public uint ObjectTag;
    public byte ObjectFlags;
    public PhysicsState State;

    /// <summary>
    /// The object registry's sort link. Null while untracked.
    /// </summary>
    public WorldObject? RegistryNext;

    /// <summary>
    /// Visibility flags.
    /// </summary>
    public byte Visible;

    /// <summary>
    /// The kind of light bound to this object.
    /// </summary>
    public byte LightFlags;

    /// <summary>
    /// The legacy shadow-texture byte: 255 none, else the texture index.
    /// </summary>
    public const byte NoShadow = 255;
    public byte ShadowTexture = NoShadow;

    /// <summary>
    /// The dynamic light's level (-1..31).
    /// </summary>
    public sbyte Light = 31;

    public float FallTime;
    public float ModelLift;
    public bool PropFloats;
    public byte Flags108;
    public WorldObject? CarryMark;

    /// <summary>
    /// The animation frame the render path reads back.
    /// </summary>
    public int Frame;

    /// <summary>
    /// The PANIM8/PANIMATE animation bytes. Null until a file binds them.
    /// </summary>
    public ModelAnimations? Animations;

    /// <summary>
    /// Back-pointer to the record appended to every creature's registry
    /// object.
    /// </summary>
    public Creature? Creature;

    public ObjectKind Kind
    {
        get
        {
            // The tests run in order: creature, then prop, then item. If a tag satisfied more than
            // one, the first match wins.
            var reference = new ObjectRef(ObjectTag);
            if (reference.IsCreature) return ObjectKind.Creature;
            if (reference.IsProp) return ObjectKind.Prop;
            if (reference.IsItem) return ObjectKind.Item;
            return ObjectKind.Other;
        }
    }

    /// <summary>
    /// Decoded from ObjectTag on every read, so changing ObjectTag changes both Slot and Kind at
    /// once.
    /// </summary>
    public int Slot => new ObjectRef(ObjectTag).Index;

    /// <summary>
    /// The model's collision radius.
    /// </summary>
    public float ModelRadius;

    /// <summary>
    /// The per-object mass/weight word.
    /// </summary>
    public float PropMass;
    public float Pitch, Heading, Roll;

    /// <summary>
    /// The grid bucket chain. Every tracked object sits in one cell's
    /// chain; movement and mass tests walk it instead of the whole
    /// roster.
    /// </summary>
    public WorldObject? GridNext, GridPrevious;

    /// <summary>
    /// The model-variant sub-objects, empty until a variant is attached.
    /// </summary>
    public WorldObject[] Parts = Array.Empty<WorldObject>();

    /// <summary>
    /// The animation sequences driven by the walk and attack sequences.
    /// </summary>
    public IReadOnlyList<AnimationSequence> Sequences = Array.Empty<AnimationSequence>();

    public Mat3 Orientation = Mat3.Identity;
    public int OriginAttach = -1;

    /// <summary>
    /// The static model attachment block external code reads for
    /// weapon-in-hand, horn and sheath anchors.
    /// </summary>
    public ModelAttachments? Attachments;

    /// <summary>
    /// The helmet placement-point pair.
    /// </summary>
    public (int First, int Second)? HelmData;

    /// <summary>
    /// The per-frame motion words and the external-control flags.
    /// </summary>
    public ModelFrameMotion? FrameMotion;

    public bool ReachesDown => (ObjectFlags & 4) != 0;

    public bool IsPropFixed => (ObjectFlags & PropFixedFlag) != 0;

    /// <summary>
    /// Only Y is lifted; X and Z are taken as given. Example: at.Y 10 with ModelLift 2.5 stores
    /// 12.5. A later ModelLift change is not applied until this is called again.
    /// </summary>
    public void SetCollisionBase(Vec3 at) => CollisionBase = at with { Y = ModelLift + at.Y };

    /// <summary>
    /// Next in the A* closed ring, or null at the end.
    /// </summary>
    public WorldObject? PathNext;

    /// <summary>
    /// Next in the A* open ring, or null at the end.
    /// </summary>
    public WorldObject? PathRing;

    /// <summary>
    /// The search-order group link, or null outside a group.
    /// </summary>
    public WorldObject? PathGroup;

    /// <summary>
    /// The creature's keyframe interpolation block, null when none.
    /// </summary>
    public TurningObject? Turning;

    /// <summary>
    /// Which per-frame recomputation the frame loop runs for this
    /// creature, 0 without a turning object.
    /// </summary>
    public byte TurningMode => (byte)(Turning?.Flags ?? 0u);

    public bool HasTurningObject => Turning is not null;
    public byte[] PolygonGroups { get; private set; } = Array.Empty<byte>();
    public short[] TexturePhases { get; set; } = Array.Empty<short>();
    public IReadOnlyList<int> TextureFrames { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Allocates the per-object polygon activation bytes and seeds the
    /// default group: group 0 visible (1), plus the container-slot group
    /// when the model carries one.
    /// </summary>
    public void CreatePolygonGroups(int count, bool container = false)
    {
        // Replaces any earlier array, so every group starts at 0 before the defaults are set. A
        // negative count throws.
        PolygonGroups = new byte[count];
        SetPolygonGroup(0, 1);
        // With count 1, group 1 lies past the end and stays unset even for a container. With count
        // 0, group 0 is skipped too.
        if (container) SetPolygonGroup(1, 1);
    }

    /// <summary>
    /// Sets one group's activation byte, no-op past the end of the
    /// array.
    /// </summary>
    public void SetPolygonGroup(int group, byte value)
    {
        // The unsigned compare also rejects negative groups: -1 becomes a huge value, which fails
        // the bound.
        if ((uint)group < (uint)PolygonGroups.Length) PolygonGroups[group] = value;
    }

    /// <summary>
    /// Advances every texture phase by one, wrapping to 0 at its frame
    /// count.
    /// </summary>
    public void StepTextures()
    {
        // Runs to the shorter of the two lists. Phases beyond the last frame count are left
        // unchanged.
        for (var i = 0; i < TexturePhases.Length && i < TextureFrames.Count; i++)
        {
            // Example: phase 3 with 4 frames steps to 4, and 4 >= 4 wraps it to 0. A frame count
            // of 0 or 1 keeps the phase at 0.
            var next = (short)(TexturePhases[i] + 1);
            TexturePhases[i] = next >= TextureFrames[i] ? (short)0 : next;
        }
    }
}
