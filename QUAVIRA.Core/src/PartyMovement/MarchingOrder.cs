using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

// tfall.c:10726 MarchMember. The group follower takes the leader's position,
// tilt, rotation, and follow point, and fades in the first time it is led.
// A follower at full fade is hidden.
public sealed class MarchingOrder
{
    /// <summary>
    /// The member's own orders are dropped on every pass it follows, before anything is copied from
    /// the leader.
    /// </summary>
    private readonly ObjectWorld world;
    private readonly PartyMotion state;
    private readonly IMarchingSeams seams;

    private const byte FadedLight = 8;
    private const byte Hidden = 8;
    private const sbyte FadeOutLimit = 6;
    private const sbyte FadeInLimit = 8;
    private const short FadeTime = 50;

    public MarchingOrder(ObjectWorld world, PartyMotion state, IMarchingSeams seams)
    {
        this.world = world;
        this.state = state;
        this.seams = seams;
    }

    // The member follows, and the pass carries on to the next.
    public bool March(int member, PartyFrame frame)
    {
        var body = world.CreatureObjects[member];
        var m = body.Creature;
        // The leader is looked up by the member's own group, so a member that is its group's
        // leader handles the change of lead instead of following.
        int leader = state.BannerLeader[(int)m.Group];

        if (member == leader)
        {
            TakeLead(member, body, m, frame);
            return false;
        }

        var leaderBody = world.CreatureObjects[leader];
        var l = leaderBody.Creature;

        // When the banner leader is no longer in this group, nothing is copied and the member is
        // not marked as marching.
        if (l.Group != m.Group)
        {
            return false;
        }

        state.ClearOrder(member);
        seams.OrdersCleared(member);

        if (state.LatchedProp[member] != 0)
        {
            seams.LatchTold(member);
        }

        state.CombatId[member] = state.CombatId[leader];
        // The member's camera control array must be at least as long as the leader's, or CopyTo
        // throws.
        state.CameraControl[leader].CopyTo(state.CameraControl[member], 0);
        m.PartyFollow = l.PartyFollow;

        // tfall.c:10780. The leader's position, tilt, rotation, and rotation
        // matrix, rounded to 32-bit real where the original left them in
        // floating point registers.
        world.Grid.Remove(body, m.Position);
        Copy(m, body, l, leaderBody, member, leader);
        world.Grid.Add(body, m.Position);
        body.SetCollisionBase(m.Position);

        // tfall.c:10801. A follower that was not yet marching fades in.
        if ((m.AiFlags & MarchFlag.Marched) == 0)
        {
            // The fade runs from the current level toward 8 and drops the shadow. Marched is set
            // below, so this happens only on the first pass.
            seams.SetFade(member, FadeAway.FadeIn, (sbyte)m.FadeLevel, FadeInLimit, FadeTime);
            body.LightFlags &= unchecked((byte)~RenderFlags.Shadow);
        }

        // The level is read after SetFade has been asked, so a member already at 8 is hidden this
        // pass.
        if (m.FadeLevel == Hidden)
        {
            body.Visible = 0;
        }

        m.LockedTarget = -1;
        // Setting Marched last is what lets TakeLead undo the march once this member leads.
        m.AiFlags |= MarchFlag.Marched;

        return true;
    }

    // tfall.c:10844. The member that now leads stops marching, shows again,
    // and fades back out.
    private void TakeLead(int member, WorldObject body, Creature m, PartyFrame frame)
    {
        // A leader that never marched is left alone, so this runs once per change of lead.
        if ((m.AiFlags & MarchFlag.Marched) == 0)
        {
            return;
        }

        m.PathCost = 0;
        m.AiFlags &= ~MarchFlag.Marched;
        m.LockedTarget = -1;

        // A commanded member has its path, march flag and target reset, but its visibility and
        // fade are left unchanged.
        if ((m.AiFlags & MarchFlag.Commanded) != 0)
        {
            return;
        }

        // tfall.c:10877 would never show the member steered by keyboard and
        // mouse.
        if (frame.ViewOwnCamera || member != frame.Steered)
        {
            body.Visible = 1;
        }

        // Invisible members fade to 6 with no shadow. Walking or swimming members touch down, fade
        // to 6 and cast a shadow. Any other member fades to 0 with no shadow.
        if ((m.AiFlags & MarchFlag.Invisible) != 0)
        {
            seams.SetFade(member, FadeAway.FadeOut, (sbyte)m.FadeLevel, FadeOutLimit, FadeTime);
            body.LightFlags &= unchecked((byte)~RenderFlags.Shadow);
        }
        else if ((m.AiFlags & (MarchFlag.Walking | MarchFlag.Swimming)) != 0)
        {
            m.AiFlags |= MarchFlag.Touching;
            seams.SetFade(member, FadeAway.FadeOut, (sbyte)m.FadeLevel, FadeOutLimit, FadeTime);
            body.LightFlags |= RenderFlags.Shadow;
        }
        else
        {
            seams.SetFade(member, FadeAway.FadeOut, (sbyte)m.FadeLevel, 0,
                FadeTime);
            body.LightFlags &= unchecked((byte)~RenderFlags.Shadow);
        }
    }

    // tfall.c:10891.
    private void Copy(Creature m, WorldObject body, Creature l, WorldObject leaderBody,
        int member, int leader)
    {
        m.Position = l.Position;
        body.FallTime = X87.LoadStore(leaderBody.FallTime);

        // A leader on a ladder makes the follower's camera view match its sprite; otherwise that
        // flag is cleared.
        m.Flags2 = (l.Flags2 & MoveFlags2.Ladder) != 0
            ? m.Flags2 | MoveFlags2.CameraViewMatchSprite
            : m.Flags2 & ~MoveFlags2.CameraViewMatchSprite;

        m.Angles = new Vec3(l.Angles.X, X87.LoadStore(l.Angles.Y), X87.LoadStore(l.Angles.Z));
        var o = l.Orientation;
        m.Orientation = new Mat3(o.M00, X87.LoadStore(o.M01), X87.LoadStore(o.M02),
            o.M10, o.M11, X87.LoadStore(o.M12),
            o.M20, o.M21, X87.LoadStore(o.M22));

        var rotation = state.CameraRotation[leader];
        state.CameraRotation[member] = new Vec3(X87.LoadStore(rotation.X),
            X87.LoadStore(rotation.Y), X87.LoadStore(rotation.Z));
    }
}
