/*
 * Holds the nine floats of a 3x3 matrix, M11 to M33, and record equality compares all nine.
 */
namespace QUAVIRA.Content.Models
{
    public readonly record struct Matrix3(
        float M11,
        float M12,
        float M13,

        float M21,
        float M22,
        float M23,

        float M31,
        float M32,
        float M33
        );
}
