/*
 * Advances a missile by one frame and turns it back toward its shooter. Move steps the object by
 * its speed times the frame time, checks the level first and the model sweep second, then sets
 * End, Contact and the new position; it lets Track steer only when nothing stopped the step.
 * Relaunch resets the flight so that the next Move starts from a fresh aim.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Missiles;

public sealed partial class MissileFlight
{
    /// <summary>Relaunch the missile toward its shooter with the current aiming.</summary>
    public void Relaunch(Missile m, bool snap)
    {
        MissileBody body = m.Body;
        Vec3 position = body.Object.Position;
        // Aim point 2 selects the third entry of each arc in ArrowPoints.
        m.AimPoint = 2;
        m.End = MissileEnd.Flying;
        Vec3 aim = AimAt(position, m.Target, m.AimPoint);
        int steps = -MissileGeometry.Pitch(position, aim) & (StepsPerTurn - 1);
        int heading = HeadingBetween(position, aim);
        m.LaunchPitch = steps;
        m.LaunchHeading = heading;
        body.Turn(steps, heading, 0, trig);
        // The orientation snaps onto the shooter only when asked to or when it is closer than 2048
        // units; otherwise it stays as it is and Track turns it frame by frame.
        if (snap || X87.Below(VectorMath.Magnitude(VectorMath.Delta(position, aim)), 2048))
        {
            m.Orientation = MissileGeometry.Facing(body.Object.Position, aim);
        }

        m.Active = true;
        m.Contact = MissileContact.None;
        m.Target = m.Shooter;
        m.Tracking = true;
        Aim(m, aim);
        seams.MissileMovedTold(body.Number);
    }

    /// <summary>Advance one frame, and say whether something was hit along the way.</summary>
    public int Move(Missile m, float fall, int frameMs)
    {
        Physics.WorldObject o = m.Body.Object;
        seams.Unlist(o);

        bool returns = m.Item != 0 && (kinds[m.Item].Flags & 128) != 0;
        // Speed is per millisecond, so a launch speed of 2000 becomes 2 and a 16 ms frame steps 32
        // units. A non-zero fall replaces the vertical part with fall/1000 per millisecond.
        Vec3 delta = VectorMath.Rotate(new(0, 0, (float)((double)frameMs * m.Speed)), m.Orientation);
        if (fall != 0)
        {
            delta = delta with { Y = (float)(fall * 0.001 * frameMs) };
        }

        Vec3 to = VectorMath.Sum(o.Position, delta);
        float belowTo = to.Y;
        int underFoot = seams.LevelHit(o.Position, ref to);
        m.End = MissileEnd.Flying;
        bool track = true;
        // Staying above the ground means the missile met something and came to a stop there.
        if ((underFoot & 4) != 0 || !X87.Equal(to.Y, belowTo))
        {
            m.End = MissileEnd.Over;
            m.Contact = MissileContact.Solid;
            track = false;
        }
        else if (m.Shooter != m.Target && ((double)o.Position.X * m.Direction.X) + ((double)o.Position.Y * m.Direction.Y) + ((double)o.Position.Z * m.Direction.Z) - m.AimPlane is var past && X87.AboveOrEqual(past, 0))
        {
            // Flown past the point it was aiming at without reaching it — gone.
            m.Contact = MissileContact.None;
            // Contact is reset here, but the sweep below can still report a creature.
            m.End = MissileEnd.Over;
        }

        int hit = -1;
        // The sweep runs only when the ground did not stop the step, and it returns a creature
        // index, -2 for something solid, or -1 for nothing.
        if (m.Contact != MissileContact.Solid && m.Active)
        {
            Vec3 endpoint = to;
            int thing = sweep.Sweep(o, o.Position, ref endpoint, m.Shooter, m.Target, 0);
            if (thing >= 0)
            {
                hit = thing;
                m.Contact = MissileContact.Creature;
                if (returns && m.Target == thing)
                {
                    // A returning item passes clean through what it was aiming at.
                    to = AimAt(o.Position, m.Target, m.AimPoint);
                    track = false;
                }
            }
            else if (thing == -2)
            {
                m.End = MissileEnd.Over;
                m.Contact = MissileContact.Solid;
                // A solid sweep hit leaves the object at the point the sweep wrote into endpoint.
                to = endpoint;
                track = false;
            }
            else
            {
                m.Contact = MissileContact.None;
            }
        }

        o.Position = to;
        if (m.Tracking && track)
        {
            Track(m, frameMs);
        }

        Relist(o);
        seams.MissileMovedTold(m.Body.Number);
        return hit;
    }
}
