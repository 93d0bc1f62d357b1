/*
 * Turns creatures toward a heading measured in 1024-unit angles. Face and FacingTarget derive the
 * heading from two positions. Rotate eases the yaw toward it at a rate capped by frame time, and
 * hands bodies with a Turning component to Ships instead of setting Angles.
 */
using QUAVIRA.Core.World;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

public sealed class CreatureTurning
{
    private CreatureTable _table;
    private ObjectWorld _world;

    private const int SmallestTurn = 8;
    private const int CloseEnough = 128;
    private const int HeadingMask = 1023;
    private const int FacingCone = 288;

    private const double SteeredTurnRate = 16.0;
    private const double OtherTurnRate = 48.0;

    public CreatureTurning(CreatureTable table, ObjectWorld world)
    {
        _table = table; _world = world;
    }

    public ShipTurning? Ships { get; set; }

    /// <summary>
    /// Each call turns by half the remaining angle, clamped between 8 and maxTurn = frameMs × rate
    /// / updateFrequency, with rate 16 for the steered member and 48 for others. For example, a
    /// difference of 400 with frameMs 100, frequency 100 and rate 48 gives a step of 200, capped to
    /// 48. Returns 1 when the step reaches the heading and yaw snaps to it, 0 when under 128 units
    /// remain, and -1 otherwise.
    /// </summary>
    public int Rotate(int slot, int heading, int frameMs, int updateFrequency, int steeredMember)
    {
        Creature c = _table[slot];
        int yaw = X87.Chop(c.Angles.Y);
        double rate = slot == steeredMember ? SteeredTurnRate : OtherTurnRate;
        int maxTurn = X87.Chop(frameMs * rate / updateFrequency);
        int turn = CreatureMotion.AngleDifference(yaw, heading);
        int step = Size(turn / 2);
        if (step > maxTurn) step = maxTurn; else if (step < SmallestTurn) step = SmallestTurn;

        // A positive difference means the yaw must decrease; the step never overshoots the
        // heading.
        if (turn > 0) yaw -= step < turn ? step : turn;
        else if (turn < 0) yaw += step < -turn ? step : -turn;

        int remaining = Size(CreatureMotion.AngleDifference(yaw, heading));
        int status;
        if (remaining < step)
        {
            status = 1; yaw = heading;
        }
        else
            status = remaining < CloseEnough ? 0 : -1;

        if (_world.CreatureObjects[slot].Turning is not null) Ships?.Rotate(slot, yaw & HeadingMask);
        else
        {
            Creature cc = c; Vec3 a = c.Angles; a.Y = yaw & HeadingMask; cc.Angles = a;
            CreatureMotion.UpdateMatrix(c);
        }

        return status;
    }

    private static int Size(int value) => value < 0 ? -value : value;

    /// <summary>
    /// Self, missing, unused or Gone targets return 0 without turning.
    /// </summary>
    public int Face(int slot, int target, int frameMs, int updateFrequency, int steeredMember)
    {
        if (target == slot || target == -1 || _table[target].InUse == 0
            || !_world.CreatureObjects.TryGetValue(target, out WorldObject aim)
            || (_table[target].AiFlags & CreatureFlags.Gone) != 0) return 0;
        WorldObject self = _world.CreatureObjects[slot];
        int heading = CreatureMotion.Heading(
            X87.Chop(self.CollisionBase.X), X87.Chop(self.CollisionBase.Z),
            X87.Chop(aim.CollisionBase.X), X87.Chop(aim.CollisionBase.Z));
        return Rotate(slot, heading, frameMs, updateFrequency, steeredMember);
    }

    public bool FacingTarget(int mon, int target)
    {
        Creature c = _table[mon];
        Creature other = _table[target];
        int heading = CreatureMotion.Heading(
            X87.Chop(c.Position.X), X87.Chop(c.Position.Z),
            X87.Chop(other.Position.X), X87.Chop(other.Position.Z));
        // True when the yaw is within 288 units of the heading to the target, about 101 degrees to
        // either side.
        return Size(CreatureMotion.AngleDifference(X87.Chop(c.Angles.Y), heading)) < FacingCone;
    }
}
