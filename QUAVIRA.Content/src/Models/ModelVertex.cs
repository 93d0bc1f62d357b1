namespace QUAVIRA.Content.Models;

/// <summary>
/// One stored vertex coordinate: a raw int32 coordinate triplet, copied
/// verbatim.
/// </summary>
/// <param name="X">X coordinate.</param>
/// <param name="Y">Y coordinate.</param>
/// <param name="Z">Z coordinate.</param>
public readonly record struct ModelVertex(
    int X,
    int Y,
    int Z);
