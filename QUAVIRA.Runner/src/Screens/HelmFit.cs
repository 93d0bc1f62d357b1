using QUAVIRA.Content.Records;
using QUAVIRA.Core;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Screens;

/// <summary>The helm's cut and pose on the body: the record's scales, rotation and position.</summary>
public static class HelmFit
{
    /// <summary>
    /// The record's pose: the identity turned about X, then Y, then Z by the record's angles truncated to integers, each row
    /// then scaled by the matching scale, placed at the record's position.
    /// </summary>
    public static SceneFit Of(HelmAttachment helm)
    {
        TrigTables t = TrigTables.Game;
        // The turns are applied X, then Y, then Z, and their order changes the result. Angles
        // truncate toward zero, so -1.7 becomes -1.
        Mat3 posed = t.TurnZ(t.TurnY(t.TurnX(Mat3.Identity, (int)MathF.Truncate(helm.Rotation.X)), (int)MathF.Truncate(helm.Rotation.Y)), (int)MathF.Truncate(helm.Rotation.Z));
        float sx = helm.Scale.X, sy = helm.Scale.Y, sz = helm.Scale.Z;
        // Rows are scaled, not columns: row 0 by the X scale, row 1 by Y and row 2 by Z.
        return new(new(helm.Position.X, helm.Position.Y, helm.Position.Z), new(
            posed.M00 * sx, posed.M01 * sx, posed.M02 * sx,
            posed.M10 * sy, posed.M11 * sy, posed.M12 * sy,
            posed.M20 * sz, posed.M21 * sz, posed.M22 * sz));
    }
}
