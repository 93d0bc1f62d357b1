/*
 * Holds every lump of a parsed level as read-only collections, keeping the raw entity text
 * alongside the parsed entity, light and door lists. Instances come from Parse, which passes the
 * whole file to BspLevelReader.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace QUAVIRA.Content.Bsp;

/// <summary>
/// Represents a fully parsed Quake 1 BSP Version 29 level.
/// </summary>
public sealed record BspLevel(
  int Version,
  string EntityText,
  IReadOnlyList<BspEntity> Entities,
  IReadOnlyList<BspLightEntity> Lights,
  IReadOnlyList<BspDoorEntity> Doors,
  IReadOnlyList<BspPlane> Planes,
  IReadOnlyList<Vector3> Vertices,
  ReadOnlyMemory<byte> Visibility,
  IReadOnlyList<BspNode> Nodes,
  IReadOnlyList<BspTexInfo> TexInfos,
  IReadOnlyList<BspFace> Faces,
  IReadOnlyList<ushort> Lighting,
  IReadOnlyList<BspClipNode> ClipNodes,
  IReadOnlyList<BspLeaf> Leaves,
  IReadOnlyList<ushort> MarkSurfaces,
  IReadOnlyList<BspEdge> Edges,
  IReadOnlyList<int> SurfEdges,
  IReadOnlyList<BspModel> Models
)
{
  /// <summary>
  /// All decoding happens in the reader, and this method adds no checks.
  /// </summary>
  public static BspLevel Parse(ReadOnlyMemory<byte> file)
  {
    return BspLevelReader.Read(file);
  }
}
