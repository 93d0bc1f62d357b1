/*
 * Pairs a texture image with a count of its top rows.
 */
namespace QUAVIRA.Runner.Assets;

public sealed record TreeDropPicture(TextureImage Image, int TopRows);
