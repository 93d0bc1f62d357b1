/*
 * Holds an eye, camera axes and pinhole projection, and maps world points to camera space, where z
 * is depth ahead.
 */
namespace QUAVIRA.Host.Common;

public readonly record struct ViewTransform(
    QUAVIRA.HostApi.SceneVec3 Eye,
    QUAVIRA.HostApi.SceneMatrix Axes,
    float FocalLength,
    float CenterX,
    float CenterY) {

    /// <summary>
    /// Depth below which the rasterizer clips vertices.
    /// </summary>
    public const float NearPlane = 64f;

    /// <summary>
    /// Focal length is zoom times a quarter of the width: zoom 1 at width 640 gives 160.
    /// </summary>
    public static ViewTransform For(QUAVIRA.HostApi.SceneCamera camera, int width, int height) =>
        new(camera.Position, camera.ViewMatrix, camera.Zoom * width / 4f, width / 2f, height / 2f);

    /// <summary>
    /// Subtracts the eye, then multiplies by Axes as a row vector.
    /// </summary>
    public (float x, float y, float z) ToCamera(float x, float y, float z) {
        float dx = x - Eye.X, dy = y - Eye.Y, dz = z - Eye.Z;
        return (dx * Axes.M11 + dy * Axes.M21 + dz * Axes.M31,
                dx * Axes.M12 + dy * Axes.M22 + dz * Axes.M32,
                dx * Axes.M13 + dy * Axes.M23 + dz * Axes.M33);
    }
}
