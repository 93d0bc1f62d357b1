/*
 * Holds an offset and a turn matrix that are placed into a parent frame. Within rotates the offset
 * by the parent's turn, adds the parent's position, and multiplies the turn by the parent's turn.
 */
namespace QUAVIRA.HostApi;

public readonly record struct SceneFit(SceneVec3 Offset, SceneMatrix Turn)
{
    public static SceneFit None => default;
    /// <summary>
    /// True only when the offset and all nine matrix entries are zero; an identity turn with zero
    /// offset is not None.
    /// </summary>
    public bool IsNone => this == default;

    public (SceneVec3 Position, SceneMatrix Turn) Within((SceneVec3 Position, SceneMatrix Turn) point)
    {
        // The default fit leaves the point unchanged rather than multiplying by an all-zero
        // matrix.
        if (IsNone) return point;

        var combined = point.Turn;
        var o = Offset;
        // The offset is treated as a row vector times the parent's turn, plus the parent's
        // position; for example, an offset of (1,0,0) gives (M11, M12, M13) plus Position.
        var offset = new SceneVec3(
            o.X * combined.M11 + o.Y * combined.M21 + o.Z * combined.M31 + point.Position.X,
            o.X * combined.M12 + o.Y * combined.M22 + o.Z * combined.M32 + point.Position.Y,
            o.X * combined.M13 + o.Y * combined.M23 + o.Z * combined.M33 + point.Position.Z
        );
        var t = Turn;
        // This is the row-major product Turn × point.Turn: each row of Turn is rotated into the
        // parent frame.
        var turn = new SceneMatrix(
            t.M11 * combined.M11 + t.M12 * combined.M21 + t.M13 * combined.M31,
            t.M11 * combined.M12 + t.M12 * combined.M22 + t.M13 * combined.M32,
            t.M11 * combined.M13 + t.M12 * combined.M23 + t.M13 * combined.M33,
            t.M21 * combined.M11 + t.M22 * combined.M21 + t.M23 * combined.M31,
            t.M21 * combined.M12 + t.M22 * combined.M22 + t.M23 * combined.M32,
            t.M21 * combined.M13 + t.M22 * combined.M23 + t.M23 * combined.M33,
            t.M31 * combined.M11 + t.M32 * combined.M21 + t.M33 * combined.M31,
            t.M31 * combined.M12 + t.M32 * combined.M22 + t.M33 * combined.M32,
            t.M31 * combined.M13 + t.M32 * combined.M23 + t.M33 * combined.M33
        );

        return (offset, turn);
    }
}
