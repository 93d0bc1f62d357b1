/*
 * Immutable pair of 16-bit vertex indices describing one level edge.
 */
namespace QUAVIRA.Content.Bsp
{
  public readonly record struct BspEdge(ushort Vertex0, ushort Vertex1);
}
