using System.Collections.Generic;
using System.Numerics;

namespace QUAVIRA.Content.Bsp
{
  /// <summary>
  /// Represents a submodel of the level (model 0 is the world).
  /// </summary>
  public sealed record BspModel(
    Vector3 Mins,
    Vector3 Maxs,
    Vector3 Origin,
    IReadOnlyList<int> HeadNodes,
    int VisLeafCount,
    int FirstFace,
    int FaceCount,
    int EntityIndex);
}
