namespace QUAVIRA.Host.Sdl.Gpu;

/// <summary>
/// The colour space a picture's texels are in, kept as the group of the mesh parts drawn with it
/// (<see cref="MeshBuilder.Add"/>), so that parts of different spaces are never merged.
/// </summary>
internal enum ColourSpace
{
    /// <summary>The game's own pictures, as they were drawn for the original.</summary>
    Legacy,
}
