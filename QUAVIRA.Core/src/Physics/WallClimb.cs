using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>
///   Whether a creature walking into a wall may climb it: a look ahead along its way, first at
///   hold height for a body on the ground, then at its reach, inside the interior area it stands in.
/// </summary>
public static class WallClimb
{
    /// <summary>
    ///   How far past its own radius a creature looks for a wall.
    /// </summary>
    private const double ReachPastRadius = 256.0;

    /// <summary>
    ///   How much each athletics level adds to a party member's reach.
    /// </summary>
    private const int SkillReachPerLevel = 64;

    /// <summary>
    ///   The most the skill adds.
    /// </summary>
    private const int MostSkillReach = 512;

    /// <summary>
    ///   How much each strength point adds to the reach.
    /// </summary>
    private const double ReachPerStrength = 20.0;

    /// <summary>
    ///   A race whose reach is cut.
    /// </summary>
    private const short ShortReachRace = 5;

    /// <summary>
    ///   The share of the reach it keeps.
    /// </summary>
    private const double ShortReachShare = 0.6;

    /// <summary>
    ///   Another race whose reach is cut.
    /// </summary>
    private const short ShorterReachRace = 7;

    /// <summary>
    ///   The share of the reach it keeps.
    /// </summary>
    private const double ShorterReachShare = 0.75;

    /// <summary>
    ///   How far past a creature's height the reach may go.
    /// </summary>
    private const double MostReachOverHeight = 256.0;

    /// <summary>
    ///   The least reach.
    /// </summary>
    private const float LeastReach = 768;

    /// <summary>
    ///   The most reach.
    /// </summary>
    private const float MostReach = 1750;

    /// <summary>
    ///   How far above the floor the first look is made for a body on the ground.
    /// </summary>
    private const double HoldHeight = 128.0;

    /// <summary>
    ///   Whether the climb test finds a climb.
    /// </summary>
    public static bool CanClimb(MoveRequest request, float slopeY, Party party, IClipLevel level) =>
        Check(request, slopeY, party, level) == ClimbCheck.Climbs;

    /// <summary>
    ///   How the climb test went for a move: no direction, outdoors, the hold look failing, the
    ///   top look failing, or a climb.
    /// </summary>
    public static ClimbCheck Check(MoveRequest request, float slopeY, Party party, IClipLevel level)
    {
        WorldObject object_ = request.Object;
        // Only an object carrying a creature can be tested. Any other object throws.
        Creature climber = object_.Creature ??
                           throw new InvalidOperationException("the climbing test needs a creature");
        Vec3 oldPosition = request.OldPosition;
        Vec3 delta = VectorMath.Delta(oldPosition, climber.Position);
        // Height is dropped, so a purely vertical move has no direction.
        delta.Y = 0.0f;
        Vec3 direction = VectorMath.Normalized(delta);
        if (VectorMath.IsAboutZero(direction))
        {
            return ClimbCheck.NoDirection;
        }
        // The look spans the model radius plus 256. A radius of 32 looks 288 ahead.
        direction = VectorMath.Scale(direction, (float)(object_.ModelRadius + ReachPastRadius));
        float reach = Reach(object_, climber, party);
        int area = level.AreaAt(oldPosition);
        // -1 means the old position lies in no interior area.
        if (area == -1)
        {
            return ClimbCheck.Outdoors;
        }
        BspArea bsp = level.Area(area);
        SegmentTrace trace = new();
        // The hold look is made only on the ground, at 128 above the slope height. Only a blocked
        // hold look goes on to the top look. A clear or not-open result ends the test without a
        // climb.
        if ((object_.State & PhysicsState.OnGround) != PhysicsState.None)
        {
            SightResult half = Look(bsp, oldPosition, direction, (float)(slopeY + HoldHeight), trace);
            if (half != SightResult.Blocked)
            {
                return half == SightResult.Clear ? ClimbCheck.HoldClear : ClimbCheck.HoldNotOpen;
            }
        }
        // Once the top look is reached, only a clear result counts as a climb.
        return Look(bsp, oldPosition, direction, (float)(reach + (double)slopeY), trace) switch
        {
            SightResult.NotOpen => ClimbCheck.TopNotOpen,
            SightResult.Blocked => ClimbCheck.TopBlocked,
            _ => ClimbCheck.Climbs
        };
    }

    /// <summary>
    ///   What one look found at a height.
    /// </summary>
    private enum SightResult
    {
        NotOpen,
        Blocked,
        Clear
    }

    /// <summary>Whether a point at a height over the origin is open and sees a span ahead along the direction.</summary>
    private static SightResult Look(BspArea bsp, Vec3 origin, Vec3 direction, float y, SegmentTrace trace)
    {
        Vec3 at = origin;
        at.Y = y;
        Vec3 ahead = at;
        // Both points sit at the same height, so the look is level. Only the near point is tested
        // for openness.
        Vec3 reaching = new((float)(direction.X + origin.X), y, (float)(direction.Z + origin.Z));
        if (!bsp.IsOpenAt(ahead))
        {
            return SightResult.NotOpen;
        }
        return bsp.CanSee(ahead, reaching, trace) ? SightResult.Clear : SightResult.Blocked;
    }

    /// <summary>
    ///   How high a creature reaches: a party member by its athletics, strength, height and body
    ///   size, cut for two races; another creature by its height less its mass. It is kept at least
    ///   the body's model lift and at most its height and a bit more, then within the least and
    ///   the most reach.
    /// </summary>
    public static float Reach(WorldObject body, Creature climber, Party party)
    {
        float reach;
        // Slots below 6 belong to the party and must have a member record.
        if (body.Slot < 6)
        {
            PartyMember member = party[body.Slot] ??
                                 throw new InvalidOperationException(
                                     "the climbing test reached a party slot with no record");
            // Each athletics level adds 64, capped at 512. Level 5 gives 320, and level 9 is held
            // at 512.
            int skill = member.SkillLevel(Skill.Athletics) * SkillReachPerLevel;
            if (skill > MostSkillReach)
            {
                skill = MostSkillReach;
            }
            // Strength 15 with skill 320, height 600 and body size 100 gives 300 + 320 + 600 - 100
            // = 1120. Race 5 keeps 0.6 of that, 672.
            reach = (float)(member.Score(Ability.Strength) * ReachPerStrength + (skill + (double)climber.Height));
            reach = (float)(reach - member.BodySize);
            if (member.Race == ShortReachRace)
            {
                reach = (float)(reach * ShortReachShare);
            }
            else if (member.Race == ShorterReachRace)
            {
                reach = (float)(reach * ShorterReachShare);
            }
        }
        else
        {
            CreatureType template = climber.Type ??
                                    throw new InvalidOperationException(
                                        "the climbing test reached a creature with no template");
            // Other creatures reach their height less their template mass.
            reach = climber.Height - template.Mass;
        }
        // The cap of height plus 256 applies only when the reach was not raised to the model lift.
        if (!X87.AboveOrEqual(reach, body.ModelLift))
        {
            reach = body.ModelLift;
        }
        else
        {
            double height = climber.Height + MostReachOverHeight;
            if (X87.Above(reach, height))
            {
                reach = (float)height;
            }
        }
        // These last bounds override the earlier ones, so a reach from either branch is pulled
        // into 768 to 1750.
        if (!X87.AboveOrEqual(reach, (double)LeastReach))
        {
            reach = LeastReach;
        }
        return X87.Above(reach, (double)MostReach) ? MostReach : reach;
    }
}
