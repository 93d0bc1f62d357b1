namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>A vertex of the engine's own 2D drawing.</summary>
/// <remarks>
/// Position, UV and colour, and a rectangle — left, top, right, bottom — as an extra 16 bytes.
/// </remarks>
internal readonly record struct CanvasVertex(float X, float Y, float U, float V, uint Colour, float Left, float Top, float Right, float Bottom);
