namespace QUAVIRA.Core.Creatures;

///<summary>
/// The gestures a mouth makes while it speaks, framed by the talk action and its end.
/// </summary>
public sealed class TalkGestures
{
    private CreatureTable _table;
    private GameRandom _random;
    private ITalkGestureSeams _seams;

    private const int TalkSetCount = 3;
    private const int NoSet = -1;

    public TalkGestures(CreatureTable table, GameRandom random, ITalkGestureSeams seams)
    {
        _table = table;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    /// Starts or queues a random talk animation for an NPC.
    /// </summary>
    public void Talk(int npc, bool start)
    {
        Physics.Creature creature = _table[npc];
        if (!Talks(creature))
        {
            return;
        }
        // Hovering creatures stay silent unless they are of the flying talker type.
        bool carpet = creature.Type is { TypeId: FlyingTalker };
        if ((creature.Flags & Physics.MoveFlags.Hover) != 0 && !carpet)
        {
            return;
        }
        int pose = _seams.PoseAnimation(npc);
        int[] order = new int[TalkSetCount];
        // The talk sets that exist are shuffled into order. Found is how many exist, from zero to
        // three.
        int found = RandomSets(npc, TalkSets, TalkSetCount, order);
        // With fewer than three sets, slots are refilled from what was found. With none, the first
        // slot takes the pose, the middle two are empty and the last is empty too.
        int animation = found > 0 ? order[0] : pose;
        int mood = found > 1 ? order[1] : found > 0 ? order[0] : NoSet;
        int one = found > 2
            ? order[2]
            : found > 1
                ? order[_random.Next(2)]
                : found > 0 ? order[0] : NoSet;
        int two = found > 0 ? pose : NoSet;
        // Only a starting talk sets the action animation at once; otherwise the queue alone
        // carries the sets.
        if (start)
        {
            creature.ActionAnimation = (short)TalkAnimation(npc, animation);
            creature.AiFlags |= CreatureFlags.AnimationModeSet;
        }
        _seams.Animations.QueueAnimations(npc, animation, mood, one, two);
        creature.AiFlags |= CreatureFlags.Gesturing;
    }

    /// <summary>
    /// Ends a mouth's talk if the talk flag is set, going back to the standing talk.
    /// </summary>
    public void End(int npc)
    {
        Physics.Creature creature = _table[npc];
        if ((creature.AiFlags & CreatureFlags.Gesturing) == 0)
        {
            return;
        }
        // The talk flag is cleared before the Talks check, so a creature that can no longer talk
        // still leaves talk state.
        creature.AiFlags &= ~CreatureFlags.Gesturing;
        if (!Talks(creature))
        {
            return;
        }
        creature.ActionAnimation = (short)TalkAnimation(npc, _seams.PoseAnimation(npc));
        creature.AiFlags |= CreatureFlags.AnimationModeSet;
        _seams.Animations.QueueAnimations(npc, creature.ActionAnimation, NoSet, NoSet, NoSet);
    }

    /// <summary>
    /// Shuffles a set of talk animations, and loads every one that exists.
    /// </summary>
    /// <remarks>
    /// Up to three talks are queued. Returns how many were queued.
    /// </remarks>
    public int RandomSets(int mon, int first, int n, int[] order)
    {
        // Ridden creatures get no sets, and order is left untouched.
        if ((_table[mon].AiFlags & CreatureFlags.Rider) != 0)
        {
            return 0;
        }
        // At least one candidate is always scanned.
        if (n < 1)
        {
            n = 1;
        }
        int[] sets = new int[n];
        int count = 0;
        int j;
        for (j = first; j < first + n; j++)
        {
            if (_seams.Animations.HasAnimation(mon, j))
            {
                sets[count++] = j;
            }
        }
        int queued = 0;
        // Rejection shuffle: taken picks become NoSet and are redrawn. It ends because count
        // untaken entries remain, provided no candidate index is itself -1. Order must hold at
        // least count entries.
        while (queued < count)
        {
            int pick = _random.Next(count);
            if (sets[pick] != NoSet)
            {
                order[queued++] = sets[pick];
                sets[pick] = NoSet;
            }
        }
        // This returns how many sets exist, up to n, not only up to three.
        return count;
    }

    /// <summary>
    /// Chooses the talk animation for an NPC, by whether it is mounted, ridden, under water or hovering, falling back to the first loaded talk.
    /// </summary>
    public int TalkAnimation(int mon, int pose)
    {
        Physics.Creature creature = _table[mon];
        // A creature flagged with no monster sounds always gets animation 0.
        if ((creature.AiFlags & CreatureFlags.HeldStill) != 0)
        {
            return 0;
        }
        // The mounted talk needs both the mount condition and hover.
        if ((creature.AiFlags & CreatureFlags.Mount) != 0
            && (creature.Flags & Physics.MoveFlags.Hover) != 0
            && _seams.Animations.HasAnimation(mon, MountedTalk))
        {
            return MountedTalk;
        }
        int first;
        if ((creature.AiFlags & CreatureFlags.Rider) != 0)
        {
            if (_seams.Animations.HasAnimation(mon, RiddenTalk))
            {
                return RiddenTalk;
            }
        }
        else if ((creature.Flags & Physics.MoveFlags.HeadUnder) != 0)
        {
            // Under water, the creature's own or a loaded talk wins over the underwater talk.
            if (FirstLoaded(mon, pose, out first))
            {
                return first;
            }
            if (_seams.Animations.HasAnimation(mon, UnderwaterTalk))
            {
                return UnderwaterTalk;
            }
        }
        else if ((creature.Flags & Physics.MoveFlags.Hover) != 0
            && _seams.Animations.HasAnimation(mon, FlyingTalk))
        {
            return FlyingTalk;
        }
        // Returns 0 when neither the pose nor any talk set is loaded.
        if (!FirstLoaded(mon, pose, out first))
        {
            return 0;
        }
        return first;
    }

    /// <summary>
    /// Takes the mouth's own talk if its art is there, otherwise the first of the other talks that is.
    /// </summary>
    private bool FirstLoaded(int mon, int pose, out int set)
    {
        if (_seams.Animations.HasAnimation(mon, pose))
        {
            set = pose;
            return true;
        }
        // On failure, set is left one past the last talk set.
        for (set = TalkSets; set < TalkSets + TalkSetCount; set++)
        {
            if (_seams.Animations.HasAnimation(mon, set))
            {
                return true;
            }
        }
        return false;
    }

    ///<summary>
    /// The first talk animation.
    /// </summary>
    public const int TalkSets = 230;
    private const short Mute = 76;
    private const short Seated = 23;
    private const ushort Idle = 0;
    private const ushort ModeA = 8;
    private const ushort ModeB = 9;
    private const ushort ModeC = 12;
    private const ushort NoMode = 65535;
    private const short FlyingTalker = 74;
    private const int MountedTalk = 135;
    private const int RiddenTalk = 181;
    private const int UnderwaterTalk = 195;
    private const int FlyingTalk = 33;

    /// <summary>
    /// Whether the NPC's art carries any talking at all.
    /// </summary>
    private static bool Talks(Physics.Creature c)
    {
        // A creature talks only when it is in use, has a mind, has a death state under 3, is not
        // the mute species, is not the seated species in ModeA, and is in one of the listed
        // actions.
        return c.InUse != 0
            && c.Mind is not null
            && c.DeathState < 3
            && c.Species != Mute
            && !(c.Species == Seated && c.Action == ModeA)
            && c.Action is Idle or ModeA or ModeB or ModeC or NoMode;
    }
}
