using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Composition;

/// <summary>The walkable level — terrain tile map, terrain water and BSP areas.</summary>
public sealed record WalkLevelData(TerrainTiles Tiles, TerrainWater Water, InteriorMap Interiors, IReadOnlyList<BspArea> Areas);

/// <summary>
/// The always-loaded starting body appearance — MYCREAT1.DAT's animation set, frame-motion tables and attachment
/// link tables, the robed/hooded model parts for each eye half, and MYSHAPES #18's height/offset.
/// </summary>
public sealed record StartingBodyModel(
    ModelAnimations Animations, ModelAttachments Attachments, ModelFrameMotion FrameMotion, byte EyeParts,
    float Height, float ModelLift, float ModelRadius);

/// <summary>Decoded member's model and DH1 overlay and parameters, when the name sign read as a model.</summary>
public readonly record struct MemberModelRead(int Member, int Kind, bool Robed, bool FixUps);

/// <summary>
/// The startup message ids — MESSAGE.DAT's address slice, the BINLIST index, the NPC slice, the script's advance
/// reach and the MAX_PLACES place slice — NPC names first, because <see cref="EnterLevel"/> cites them.
/// </summary>
public sealed record StartingMessageIds(
    int Last, IReadOnlyList<int> Ids, IReadOnlyList<int> Npcs)
{
    /// <summary>
    /// Set only through an object initializer; it stays 0 when unset, the same value EnterLevel
    /// passes when no read exists.
    /// </summary>
    public int Queued { get; init; }

    /// <summary>
    /// Unlike Ids and Npcs, this has no empty-list fallback in EnterLevel, so the message tables
    /// get null when it was never initialized or when no read exists.
    /// </summary>
    public IReadOnlyList<NpcMessage> Places { get; init; }

    /// <summary>Enters the starting level in the message tables, with empty id lists when nothing was read.</summary>
    public static void EnterLevel(MessageTables tables, StartingMessageIds read) =>
        tables.EnterLevel(read?.Last, read?.Ids ?? [], read?.Npcs ?? [], read?.Queued ?? 0, read?.Places);
}
