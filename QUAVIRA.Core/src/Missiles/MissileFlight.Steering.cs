using QUAVIRA.Core.Collision;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Missiles;

public sealed partial class MissileFlight
{
    /// <summary>Turn toward the aim point, but never by more than the thrust allows.</summary>
    public void Track(Missile m, int frameMs)
    {
        Vec3 position = m.Body.Object.Position;
        Vec3 aim = AimAt(position, m.Target, m.AimPoint);

        int turnSideways;
        int turnLevel;
        int heading;
        if (m.Shooter != m.Target)
        {
            int pitch = -MissileGeometry.Pitch(position, aim) & (StepsPerTurn - 1);
            heading = HeadingBetween(position, aim);
            // Both turns are measured against the launch pitch and heading, so the limit caps the
            // total drift since launch, not the turn per frame.
            turnSideways = CreatureMotion.AngleDifference(pitch, m.LaunchPitch);
            turnLevel = CreatureMotion.AngleDifference(heading, m.LaunchHeading);
        }
        else
        {
            // Coming home: is the aim point more behind the missile than to one side of it?
            Vec3 toward = VectorMath.Delta(position, aim);
            toward.Y = 0;
            Vec3 back = VectorMath.Scale(MissileGeometry.Back(m.Orientation), 32f);
            back.Y = 0;
            int awayAngle = CreatureMotion.Heading(0, 0, X87.Chop(back.X), X87.Chop(back.Z)) & (StepsPerTurn - 1);
            int towardAngle = CreatureMotion.Heading(0, 0, X87.Chop(toward.X), X87.Chop(toward.Z)) & (StepsPerTurn - 1);
            toward = VectorMath.NormalizedByInverse(toward);
            back = VectorMath.NormalizedByInverse(back);
            // A dot product above 0.8 is within about 37 degrees of the back axis.
            bool behind = X87.Above(((double)toward.Z * back.Z) + ((double)toward.X * back.X), 0.8) || towardAngle - awayAngle < 0;
            // A turn of 0 lets the missile steer straight at its aim; OffCourse forces circling.
            turnSideways = turnLevel = behind ? 0 : OffCourse;
        }

        if (X87.Abs(turnSideways) >= SteerLimit || X87.Abs(turnLevel) >= SteerLimit)
        {
            if (m.Shooter != m.Target)
            {
                // A shot that cannot be steered onto its target stops tracking and is over.
                m.End = MissileEnd.Over;
                m.Tracking = false;
            }
            else
            {
                // Returning: circle to the side it ended up on rather than flying past.
                double theta = frameMs * 0.008;
                Vec3 offset = VectorMath.Rotate(new((float)(X87.Sin(theta) * 100), 0, (float)(100d * X87.Cos(theta))), m.Orientation);
                Vec3 circled = VectorMath.Sum(m.Body.Object.Position, offset);
                circled.Y = position.Y;
                aim = circled;
                m.Orientation = MissileGeometry.Facing(position, aim);
                m.Tracking = true;
                m.End = MissileEnd.Flying;
            }
        }
        else
        {
            m.Orientation = MissileGeometry.Facing(position, aim);
            m.End = MissileEnd.Flying;
            m.Tracking = true;
        }

        // Refreshes Direction and AimPlane for the new aim, which Move's overshoot test reads next
        // frame.
        Aim(m, aim);
    }
}
