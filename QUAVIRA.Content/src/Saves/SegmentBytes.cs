using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// The per-level payload's trailing values: a BSP object cursor, the hold
/// triggers' creatures and radii, the active NPCs, the message queue and the
/// spoke number.
/// </summary>
internal sealed record SegmentBytes(
    int BspObjectNext,
    int[] HoldCreatures,
    float[] HoldRadii,
    int[] ActiveNpcs,
    byte[] MessageQueue,
    int SpokeNumber);
