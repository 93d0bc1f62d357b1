using QUAVIRA.Core;

namespace QUAVIRA.Content.Models;

/// <summary>
/// One animation position of a <see cref="ModelPart"/>'s vertex paths:
/// the vertex coordinates of the part in this position, followed by the
/// part's own local rotation and where its root has moved since the
/// previous position.
/// </summary>
/// <param name="Vertices">The part's vertex coordinates in this
/// position, as stored.</param>
/// <param name="Rotation">The part's local rotation in this position.</param>
/// <param name="RootMotion">Where the part's root has moved since the
/// previous position.</param>
public sealed record PartFrame(
    IReadOnlyList<ModelVertex> Vertices,
    Vec3 Rotation,
    Vec3 RootMotion);
