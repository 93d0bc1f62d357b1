using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Missiles;

/// <summary>
/// A missile entry's world presence; the entry borrows the object's
/// pitch and roll while aloft.
/// </summary>
/// <param name="obj">The world object.</param>
public sealed class MissileBody(WorldObject obj)
{
    /// <summary>
    /// The world object.
    /// </summary>
    public WorldObject Object { get; } = obj;

    /// <summary>
    /// The pitch the object holds while the missile is in flight.
    /// </summary>
    public float Pitch { get => Object.Pitch; set => Object.Pitch = value; }

    /// <summary>
    /// The roll the object holds while the missile is in flight.
    /// </summary>
    public float Roll { get => Object.Roll; set => Object.Roll = value; }

    /// <summary>
    /// The 3x3 attitude the turned object is drawn with.
    /// </summary>
    public Mat3 Orientation { get => Object.Orientation; set => Object.Orientation = value; }

    /// <summary>
    /// The missile's creature-table number.
    /// </summary>
    public int Number => new ObjectRef(Object.ObjectTag).Index;

    /// <summary>
    /// Turns the body: the heading about Y, then the roll, then the
    /// pitch, composed in that order.
    /// </summary>
    /// <param name="pitch">The pitch.</param>
    /// <param name="heading">The heading.</param>
    /// <param name="roll">The roll.</param>
    /// <param name="trig">The angle sine and cosine tables.</param>
    public void Turn(float pitch, float heading, float roll, TrigTables trig)
    {
        // The angles are stored first, and the matrix is then built from the stored values.
        Pitch = pitch;
        Object.Heading = heading;
        Roll = roll;

        //  each angle is chopped to a whole step for the tables
        Mat3 at = trig.TurnY(Mat3.Identity, X87.Chop(Object.Heading));
        // The turn order is Y, then Z, then X. Changing the order changes the attitude.
        at = trig.TurnZ(at, X87.Chop(Roll));
        Orientation = trig.TurnX(at, X87.Chop(Pitch));
    }
}
