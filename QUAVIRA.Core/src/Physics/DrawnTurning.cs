namespace QUAVIRA.Core.Physics;

/// <summary>
/// The drawn object set's turning step: each visible, rocking body takes its turning program's roll
/// and pitch, and its orientation is rebuilt from heading, roll and pitch.
/// </summary>
public static class DrawnTurning
{
    /// <summary>The carrier kind.</summary>
    private const uint ShipKind = 2u;

    /// <summary>The light level (the light flags' high bits) whose bodies the turning step skips.</summary>
    private const int SkippedLight = 8;

    /// <summary>
    /// The turning step: the gathered set, walked from its last entry to its first, bar the bodies at
    /// the skipped light level.
    /// </summary>
    public static void Run(TurningObjects turning, Vec3 camera)
    {
        List<TurningObject> ordered = turning.Gather(camera);
        // The gathered list is walked from its last entry to its first.
        for (int index = ordered.Count - 1; index >= 0; index--)
        {
            // The light level is LightFlags shifted right by 4; for example, flags 0x85 give level
            // 8, so that body is skipped.
            if ((ordered[index].Body.LightFlags >> 4) != SkippedLight)
            {
                Tilt(ordered[index].Body);
            }
        }
    }

    /// <summary>
    /// One body's turn: a visible, rocking body takes its turning program's roll and pitch.
    /// </summary>
    public static void Tilt(WorldObject body)
    {
        if (body.Visible == 0 || !Rocks(body))
        {
            return;
        }

        // Rocks has already checked that Turning is not null.
        TurningObject op = body.Turning;
        body.Roll = op.Roll;
        body.Pitch = op.Pitch;
        // The nesting applies heading about Y first, then roll about Z, then pitch about X.
        // Changing the order changes the orientation.
        body.Orientation = Mat3.TurnXComputed(
            Mat3.TurnZComputed(
                Mat3.TurnYComputed(Mat3.Identity, body.Heading), body.Roll),
            body.Pitch);
    }

    /// <summary>The rocking gate: a turning program with flag bit 2 set.</summary>
    public static bool Rocks(WorldObject body)
    {
        TurningObject? op = body.Turning;
        // Only the mask 2u is tested; the other flag bits play no part.
        return op != null && (op.Flags & 2u) != 0;
    }
}
