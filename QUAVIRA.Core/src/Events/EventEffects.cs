using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

// The deeds the event work carries out on the world: spell effects,
// ladder climbing and queued prop moves.
public sealed class EventEffects
{
    private EventWorld world;
    private EventDeedState state;
    private IEventDeedSeams seams;

    public const int Nobody = -1;
    private const float HeightThirds = 3f;
    private const float Quarter = 0.25f;
    private const int EffectSoundKind = 4;
    private const double LadderReach = 128d;
    private const int FacingLimit = 96;

    public EventEffects(EventWorld w, EventDeedState state, IEventDeedSeams seams)
    {
        world = w;
        this.state = state;
        this.seams = seams;
    }

    // A spell cast: aim at three quarters of the target's height, play
    // the sound (kind 4), start the effect, hand back the aim point.
    public Vec3 Spell(int effect, int sound, int spell, Vec3 from,
        int who, Vec3 to, bool toTarget)
    {
        // With Nobody, the given target point is used unchanged.
        if (who != Nobody)
        {
            Creature c = world.Creatures[who];
            Vec3 mid = c.Position;
            // Example: height 80 at Y 10 gives an aim Y of 70.
            mid.Y = (float)(c.Height * 3.0 * 0.25 + c.Position.Y);
            to = mid;
        }
        Mat3 facing = MissileGeometry.Facing(from, to);
        seams.SoundAt(sound, EffectSoundKind, -1, to);
        seams.StartEffect(effect, from, facing, to, who,
            seams.ItemSpells.ItemSpell(spell), toTarget ? 1 : 0);
        return to;
    }

    // The creature starts climbing when it is near one of the ladders
    // and faces one of them.
    public void LadderClimb(int who, ReadOnlySpan<int> ladders)
    {
        if (who == Nobody)
        {
            return;
        }
        // a slot with no ladder in it — zero, or an id that names nothing
        // — is left out.
        List<int> live = new(ladders.Length);
        foreach (int l in ladders)
        {
            if (l != 0 && world.Objects.TerrainObjects.ContainsKey(l))
            {
                live.Add(l);
            }
        }
        if (live.Count == 0)
        {
            return;
        }
        Creature c = world.Creatures[who];
        WorldObject body = world.Objects.CreatureObjects[who];
        // Near and facing are tested separately, so being near one ladder while facing another is
        // enough.
        bool near = live.Exists(l =>
            Near(c, body, world.Objects.TerrainObjects[l]));
        bool facing = live.Exists(l =>
            Faces(c, world.Objects.TerrainObjects[l]));
        if (!near || !facing)
        {
            return;
        }
        c.Flags |= MoveFlags.Levitate;
        c.Flags2 |= MoveFlags2.Ladder;
        body.FallTime = 0f;
    }

    private static bool Near(Creature c, WorldObject body, WorldObject ladder)
    {
        Vec3 mine = c.Position;
        Vec3 here = ladder.Position;
        // The ladder's height is set to the creature's, so only horizontal distance counts.
        here.Y = c.Position.Y;
        var d = X87.Abs(PartyOrders.Distance(mine, here));
        // The reach is inclusive: radii 20 and 30 allow a distance of up to 178.
        return !X87.Above(d, (double)body.ModelRadius + (double)ladder.ModelRadius + LadderReach);
    }

    private static bool Faces(Creature c, WorldObject ladder)
    {
        int toward = CreatureMotion.Heading(X87.Chop(c.Position.X),
            X87.Chop(c.Position.Z),
            X87.Chop(ladder.Position.X), X87.Chop(ladder.Position.Z));
        int turn = CreatureMotion.AngleDifference(X87.Chop(c.Angle), toward);
        // The turn toward the ladder may be up to 96 either way, both ends included.
        return Math.Abs(turn) <= FacingLimit;
    }

    // Queues a prop move; the count stops one short of the capacity, so
    // the last slot is overwritten once the store is full.
    public void SetPropMove(int objectSlot, int speed, Vec3 goal)
    {
        // A new move always starts at progress 0 as a walk move with no textured object.
        state.PropMoves[state.PropMoveCount] = new()
        {
            ObjectSlot = objectSlot,
            Speed = (short)speed,
            Progress = 0,
            Goal = goal,
            Kind = EventDeedState.WalkKind,
        };
        if (state.PropMoveCount + 1 < EventDeedState.PropMoveCapacity)
        {
            state.PropMoveCount++;
        }
    }
}
