/*
 * Runs a missile's flight frame by frame and decides what happens on contact. UpdatePlain and
 * UpdateReturning spend a flight's first frame (Stage 0 or 1) reattaching the drawing through
 * SetOrigin, then call Move and act on the Contact and End it leaves in the missile. A creature
 * that is hit goes to Land, whose outcome decides whether the shot is removed, hung on the
 * creature through Attach, or levelled to fall; an item with StyleB bit 32 goes to Burst instead.
 * Every position change sits between seams.Unlist and Relist, so the object is listed again at its
 * new collision base.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Missiles;

public sealed partial class MissileFlight
{
    /// <summary>Reattach the drawing to a point of the shooter, say how, and take it out of and put it back into the world.</summary>
    public void SetOrigin(Missile m, int attach)
    {
        MissileBody body = m.Body;
        // Unlisting before the origin changes and relisting afterwards keeps the listing in step
        // with the object, because Relist resets the collision base to the current position.
        seams.Unlist(body.Object);
        seams.SetDrawingOrigin(body, attach);
        Relist(body.Object);
        seams.MissileOriginTold(body.Number, attach);
    }

    /// <summary>Put the shot into the place that was hit, or drop it where it stopped.</summary>
    public void Attach(Missile m, Vec3 oldPosition)
    {
        // The shot is deactivated first, so it stops being updated even when it has no target;
        // with Target -1 nothing else changes and the object stays where it is.
        m.Active = false;
        int on = m.Target;
        if (on == -1)
        {
            return;
        }

        MissileBody body = m.Body;
        // The attach point is worked out from the position before this frame's move, so the side
        // the shot came from decides which point it reaches.
        int point = AttachPointToward(oldPosition, on, m.AimPoint);
        int number = body.Number;
        var into = world.CreatureObjects[on];

        // Nowhere to hang it when the point is already taken or has no attach point.
        if ((point < into.Parts.Length && into.Parts[point] != null) || !seams.HasAttach(into, point))
        {
            Drop(m);
            return;
        }

        // The tag from LeaveTerrain is stored with AttachedTag added, and the object is taken out
        // of TerrainObjects under its number before seams.Attach hangs it on the creature.
        uint tag = seams.LeaveTerrain(body, number);
        body.Object.ObjectTag = tag + AttachedTag;
        world.TerrainObjects.Remove(number);
        seams.Attach(into, point, body.Object);
        seams.MissileAttachedTold(number, on, point);
        if (table[on].DeathState >= 3)
        {
            // A body that was already down when the point reached it.
            seams.QueueEvent(on, seams.DeadDownSequence(on, 0x1A), on, 0x26, point);
        }
    }

    /// <summary>
    /// A single high bit, added to the terrain tag of a shot that is hung on a creature.
    /// </summary>
    private const uint AttachedTag = 0x10000000;

    /// <summary>Bursts a bomb item where it landed.</summary>
    public int Burst(int kind, int owner, int target, Vec3 at, Mat3 course)
    {
        Fight.ItemKind k = kinds[kind];
        // An item without bit 32 in StyleB does not burst, yet Burst returns 3 on this path as on
        // every other, so UpdatePlain always removes a shot that went through Burst.
        if ((k.StyleB & 32) == 0)
        {
            return 3;
        }

        int spell = seams.ItemSpells.ItemSpell(k.Spell);
        // The explosion is drawn 512 units from the landing point, along the negated
        // MissileGeometry.Back axis of course: with a third row of (0,0,1) and at (100,0,100),
        // drawn is (100,0,-412).
        Vec3 drawn = VectorMath.Sum(VectorMath.Scale(VectorMath.Negated(MissileGeometry.Back(course)), 512), at);
        // Spells 32 and 66 each get their own Explode size and message code. Any other spell uses
        // Explode(38) and, where rules run here, bursts the spell at the landing point itself
        // rather than at drawn.
        switch ((ushort)k.Spell)
        {
            case 32:
                seams.Explode(38, drawn);
                seams.ExplosionTold(0x45, drawn, owner, target, spell);
                break;
            case 66:
                seams.Explode(64, drawn);
                seams.ExplosionTold(0x44, drawn, owner, target, spell);
                break;
            default:
                seams.Explode(38, drawn);
                if (rulesHere)
                {
                    seams.SpellBursts(spell, -1, target, at);
                }

                break;
        }

        return 3;
    }

    /// <summary>One frame of a thrown but not returning item.</summary>
    public void UpdatePlain(Missile m, int frameMs)
    {
        // The first frame only reattaches the drawing to the shooter's point 0 and moves to Stage
        // 2; movement starts on the next frame.
        if (m.Stage <= 1)
        {
            SetOrigin(m, 0);
            m.Stage = 2;
            return;
        }

        if (m.Stage > 3)
        {
            return;
        }

        MissileBody body = m.Body;
        Vec3 oldPosition = body.Object.Position;
        // Stage 2 flies straight. Stage 3 replaces the vertical step with fall -1024, which Move
        // turns into about -16.4 units in a 16 ms frame.
        int target = Move(m, m.Stage == 2 ? 0 : -1024, frameMs);
        // A creature already hit on an earlier frame ends this frame at once, so a shot passing
        // through the same body lands on it only once.
        if (target >= 0 && m.LastHit == target)
        {
            return;
        }

        if (m.Contact != MissileContact.None)
        {
            m.LastHit = (short)target;
            // Land is given the launch target, not the creature the sweep returned.
            int outcome = (kinds[m.SpecialItem].StyleB & 32) != 0
                ? Burst(m.SpecialItem, m.Shooter, m.Target, body.Object.Position, m.Orientation)
                : Land(m, m.Target);
            // Outcome 3 removes the shot. Otherwise a solid contact drops it, an outcome above 1
            // hangs it on the creature, and any other outcome levels it (pitch 0, same heading)
            // and leaves it active at Stage 3 so that later frames make it fall.
            if (outcome == 3)
            {
                m.Active = false;
                seams.MissileTold(body.Number, false);
                m.Stage = 3;
                body.Object.ObjectFlags &= unchecked((byte)~InWorldFlag);
                seams.ObjectDeletedTold(body.Number);
            }
            else if (m.Contact == MissileContact.Solid)
            {
                Drop(m);
            }
            else if (outcome > 1)
            {
                Attach(m, oldPosition);
                m.Active = false;
                m.Contact = MissileContact.Stuck;
            }
            else
            {
                body.Turn(0, body.Object.Heading, body.Roll, trig);
                seams.MissileMovedTold(body.Number);
                m.Tracking = false;
                m.End = MissileEnd.Over;
                m.Stage = 3;
            }
        }

        // Any flight that Move ended is put into falling Stage 3 with tracking off, even when no
        // contact was handled above.
        if (m.End != MissileEnd.Flying)
        {
            m.Stage = 3;
            m.Tracking = false;
        }
    }

    /// <summary>One frame of a thrown item that comes back.</summary>
    public void UpdateReturning(Missile m, int frameMs)
    {
        if (m.Stage <= 1)
        {
            SetOrigin(m, 0);
            m.Stage = 2;
            return;
        }

        if (m.Stage > 3)
        {
            return;
        }

        MissileBody body = m.Body;
        int target = Move(m, 0, frameMs);
        if (m.End != MissileEnd.Flying)
        {
            // Went off course or came to rest somewhere.
            if (m.Shooter != m.Target)
            {
                // An outbound flight that ended turns back toward the shooter. After a solid stop
                // it snaps to face the shooter and skips the rest of the frame; otherwise it keeps
                // its orientation and still handles this frame's hit below.
                m.Target = m.Shooter;
                if (m.Contact == MissileContact.Solid)
                {
                    Relaunch(m, true);
                    return;
                }

                Relaunch(m, false);
            }
            else if (m.Contact == MissileContact.Solid)
            {
                // A homing item stopped by something solid relaunches only if both the level check
                // and a model sweep to the shooter's aim point are clear; otherwise it is dropped
                // where it stands.
                Vec3 position = body.Object.Position;
                Vec3 aim = AimAt(position, m.Target, m.AimPoint);
                if ((seams.LevelHit(position, ref aim) & 4) == 0 && sweep.Sweep(body.Object, position, ref aim, m.Shooter, m.Target, 0) != -2)
                {
                    m.Target = m.Shooter;
                    Relaunch(m, true);
                    return;
                }
                else
                {
                    Drop(m);
                }
            }
        }

        if (target == -1)
        {
            return;
        }

        if (m.Target == m.Shooter && target == m.Target)
        {
            // The returning part has been caught by the one it came back to.
            m.Active = false;
            seams.MissileTold(body.Number, false);
            body.Object.ObjectFlags &= unchecked((byte)~InWorldFlag);
            seams.MissileMovedTold(body.Number);
            if (rulesHere)
            {
                seams.ReturnItem(m.Shooter, body.Object.ObjectTag);
            }

            return;
        }

        if (m.LastHit == target)
        {
            return;
        }

        m.LastHit = (short)target;
        int outcome = Land(m, target);
        // Landing on the outbound target, unless the stop was solid, sends the item home, and
        // outcome 2 makes it face the shooter at once.
        if (m.Contact != MissileContact.Solid && target == m.Target)
        {
            m.Target = m.Shooter;
            Relaunch(m, outcome == 2);
        }
    }

    /// <summary>Moves the missile along its direction by a set distance.</summary>
    public void PushForward(Missile m, float distance)
    {
        var o = m.Body.Object;
        seams.Unlist(o);
        // This is the same forward step that Move takes. When the level check reports bit 4, the
        // flight is marked Over and Solid, but the object still moves to the point LevelHit leaves
        // in to.
        Vec3 delta = VectorMath.Rotate(new(0, 0, distance), m.Orientation);
        Vec3 to = VectorMath.Sum(o.Position, delta);
        if ((seams.LevelHit(o.Position, ref to) & 4) != 0)
        {
            m.End = MissileEnd.Over;
            m.Contact = MissileContact.Solid;
        }

        o.Position = to;
        Relist(o);
    }

    private Vec3 AimAt(Vec3 from, int target, int aimPoint)
    {
        Physics.WorldObject to = world.CreatureObjects[target];
        int point = AttachPointToward(from, target, aimPoint);
        // A target without the attach point this shot would reach is aimed at its collision base
        // instead.
        return seams.HasAttach(to, point) ? seams.AttachPoint(to, point) : to.CollisionBase;
    }

    /// <summary>
    /// Only X and Z count, so height is ignored, and the result is masked into 0..1023 steps.
    /// </summary>
    private static int HeadingBetween(Vec3 from, Vec3 to) =>
        CreatureMotion.Heading(X87.Chop(from.X), X87.Chop(from.Z), X87.Chop(to.X), X87.Chop(to.Z)) & (StepsPerTurn - 1);

    private static void Aim(Missile m, Vec3 aim)
    {
        // Move checks the dot product of the position with Direction against AimPlane, which is
        // the aim point's projection, to tell when an outbound shot ends.
        m.Direction = VectorMath.Negated(MissileGeometry.Back(m.Orientation));
        m.AimPlane = (float)(((double)aim.Y * m.Direction.Y) + ((double)aim.X * m.Direction.X) + ((double)aim.Z * m.Direction.Z));
    }

    private void Relist(Physics.WorldObject o)
    {
        // Each caller unlisted the object before moving it, and resetting the collision base here
        // puts the listing at its current place.
        o.SetCollisionBase(o.Position);
        seams.TerrainFollows(o);
        seams.List(o);
    }

    private void Drop(Missile m)
    {
        MissileBody body = m.Body;
        m.Active = false;
        seams.MissileTold(body.Number, false);
        // With InWorldFlag cleared and the number handed to LieInWorld, the item lies where it
        // stopped and is no longer a missile.
        body.Object.ObjectFlags &= unchecked((byte)~InWorldFlag);
        seams.LieInWorld(body.Number);
        seams.MissileMovedTold(body.Number);
    }

    private int Land(Missile m, int on)
    {
        int outcome = seams.LandMissile(m.Shooter, on, (byte)m.End, new Fight.BlowLanding.MissileHit(m.Item, m.SpecialItem, m.Parry, m.AccuracyBonus, m.Heft, m.Damage));
        // Any non-zero outcome shows a message. The value goes back unchanged, and UpdatePlain
        // reads 3 as removal and values above 1 as attaching.
        if (outcome != 0)
        {
            seams.ShowMessage();
        }

        return outcome;
    }
}
