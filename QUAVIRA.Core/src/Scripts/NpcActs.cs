using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The CHANGEMODE act 96F2B0, the Alone/LeaveGroup/FindTarget routines that share
/// data with it, and FindCarried.
/// </summary>
public sealed class NpcActs
{
    private readonly NpcTalk _npc;
    private readonly INpcScriptSeams _seams;
    public NpcActs(NpcTalk npc, INpcScriptSeams seams)
    {
        _npc = npc;
        _seams = seams;
    }

    /// <summary>
    /// The action a NOSET change leaves the creature in.
    /// </summary>
    private const int ReadyAction = 0xFFFF;
    private const int TalkPoseA = 8;
    private const int TalkPoseB = 9;

    /// <summary>SetMode's NOSET argument, which also sets the can-be-attacked bit.</summary>
    private const int NoSet = -1;

    /// <summary>The engine's <c>leftAct</c> and <c>resumeAct</c>.</summary>
    private const short LeftAct = 1;
    private const short ReplyAct = 8;
    private const short ResumeAct = 10;
    private const short AllGoneAct = 11;
    private const int MavinItem = 196;

    /// <summary>
    /// Act 0x1006A: NOSET readies the NPC and sets its can-be-attacked bit, 0 stands
    /// it down, and 8 or 9 runs a talking pose. Anything else keeps the current action
    /// and re-sends the animation the caller captured beforehand. An NPC busy with any
    /// other action is left as it is.
    /// </summary>
    public void SetMode(int slot, int mode, int stale)
    {
        var creature = _npc.Creatures[slot];
        // The bit is cleared before the busy check below. So an NPC that is left busy still loses
        // it unless the mode is NoSet.
        creature.AiFlags &= ~CreatureFlags.CanBeAttacked;
        if (mode == NoSet)
            creature.AiFlags |= CreatureFlags.CanBeAttacked;

        int animation;
        // Actions 0 and ReadyAction count as idle. Of the busy actions, only 1 and the two talking
        // poses may be replaced.
        bool holding = creature.Action != 0 && creature.Action != ReadyAction;
        if (holding && creature.Action is not (1 or TalkPoseA or TalkPoseB))
            return;
        if (mode == NoSet)
        {
            animation = _seams.Animations.ReadyAnimation(slot, 0);
            creature.Action = (ushort)ReadyAction;
            creature.ActionArg = (short)NoSet;
        }
        else
        {
            switch (mode)
            {
                case 0:
                    animation = _seams.Animations.ReadyAnimation(slot, 0);
                    creature.Action = 0;
                    creature.ActionArg = 0;
                    break;
                case TalkPoseA:
                case TalkPoseB:
                    // Action has to be set before PoseAnimation runs, because PoseAnimation
                    // returns the ready animation for any action other than the two poses.
                    creature.Action = (ushort)mode;
                    creature.ActionArg = (short)mode;
                    animation = PoseAnimation(slot);
                    break;
                default:
                    animation = stale;
                    break;
            }
        }
        // Every change that gets this far restarts the gait and the phase clock, and queues the
        // ready animation to follow.
        creature.Gait = 0;
        creature.ActionAnimation = (short)animation;
        creature.PhaseClock = 0;
        _seams.Animations.QueueAnimations(
            slot, (short)animation,
            _seams.Animations.ReadyAnimation(slot, 0), NoSet, NoSet);
    }

    /// <summary>
    /// The talking pose, falling back across the two animations and finally to ready.
    /// </summary>
    public int PoseAnimation(int slot)
    {
        int ready = _seams.Animations.ReadyAnimation(slot, 0);
        var creature = _npc.Creatures[slot];
        if (creature.Action is not (TalkPoseA or TalkPoseB))
            return ready;
        var type = creature.Type
            ?? throw new ScriptFault($"creature {slot} has no template");
        // Pose A tries animation A first and pose B animation B, each with the other
        // as its fallback; ready stands for both when neither model carries it.
        (short first, short second) = creature.Action == TalkPoseA
            ? (type.NpcAnimationA, type.NpcAnimationB)
            : (type.NpcAnimationB, type.NpcAnimationA);
        if (_seams.Animations.HasAnimation(slot, first))
            return first;
        if (_seams.Animations.HasAnimation(slot, second))
            return second;
        return ready;
    }

    // 96FDC5, "Npc Alone- The party has left"
    public void Alone(int slot)
    {
        var creature = _npc.Creatures[slot];
        var mind = creature.Mind;
        // Without an NPC record nothing is touched, not even the mode.
        if (mind is null)
            return;
        mind.RunState = 0;
        mind.Waits.Clear();
        _seams.KillMessages(slot, -1);
        _seams.ReleaseMessages(slot);
        SetMode(slot, 0, 0);
        // Idle seconds become milliseconds, e.g. 30 gives a busy time of 30000.
        creature.Npc = creature.Npc.GetValueOrDefault() with { BusyTime = mind.IdleSeconds * 1000 };
        mind.Present = 0;
        _ = creature.Target = -1;
        creature.AiFlags &= ~CreatureFlags.LostSight;
        creature.TargetFlag = 0;
        // From death state 3 on, no all-gone act is queued.
        if (creature.DeathState >= 3)
            return;
        // The list holds 16 acts. The count is set to 15 first so that the drop's scan starts at
        // the last entry. The new act then lands at index 15, leaving the count at 16.
        if (creature.NpcActionCount >= 16)
        {
            creature.NpcActionCount = 15;
            DropOneAct(creature);
        }
        creature.NpcActions[creature.NpcActionCount] =
            new NpcAction(0, AllGoneAct, 0);
        creature.NpcActionCount++;
    }

    /// <summary>
    /// 96FD45: scanning from the end, drop the first act that is not a leave, a reply
    /// or a resume.
    /// </summary>
    private static void DropOneAct(Creature c)
    {
        var acts = c.NpcActions;
        // The scan starts at index NpcActionCount, so the count must be below the array length
        // when this runs.
        for (int i = c.NpcActionCount; i >= 0; i--)
        {
            bool kept = acts[i].Act is LeftAct or ReplyAct or ResumeAct;
            if (kept)
                continue;
            acts[i] = acts[i] with { Talk = null };
            // The shift leaves the last entry duplicated and the count unchanged; the caller
            // overwrites that entry.
            for (int j = i; j < c.NpcActionCount; j++)
                acts[j] = acts[j + 1];
            return;
        }
    }

    // 96FE1F, "Npc Member leaving the group -- abandon if only member"
    public void LeaveGroup(int slot, int member)
    {
        var creature = _npc.Creatures[slot];
        byte group = _npc.Record(member).Group;
        bool others = false;
        foreach (int m in _npc.PartyOrder)
        {
            if (_npc.Record(m).Group == group)
            {
                _seams.KillMessages(slot, m);
                // DropReply runs for every member of the leaving group; greeted is looked at only
                // when DropReply returns false.
                if (_seams.DropReply(m, slot) || creature.NpcGreeted[m] != 0)
                    _seams.Adios(slot, m);
            }
            // This is read after the Adios call for the same member, and every party member counts
            // here, not only the leaving group.
            if (creature.NpcGreeted[m] != 0)
                others = true;
        }
        if (!others)
            Alone(slot);
    }

    /// <summary>
    /// SETT and SETTT. Kind 0 takes the member being talked to when in reach, else the
    /// nearest party member; a positive kind takes the nearest creature of that kind
    /// and a negative one the nearest creature. A current target that qualifies is
    /// kept, and nobody is targeted when none does.
    /// </summary>
    public void FindTarget(int kind, float reach)
    {
        var creature = _npc.Self;
        int nearest = _seams.CreaturesNear(creature.Position, reach);
        int member;
        if (kind == 0)
        {
            for (member = nearest; member != -1; member = _npc.Creatures[member].NextInRadius)
            {
                // Only the member being talked to is taken here, and only when strictly inside
                // reach; otherwise the nearest search below runs.
                if (member != _npc.Dialogue.Member
                    || !X87.Below(_npc.Creatures[member].RadiusDistance, reach))
                {
                    continue;
                }
                creature.PathCost = 0;
                _ = creature.Target = _npc.Dialogue.Member;
                creature.TargetFlag = 1;
                return;
            }
        }
        int best = -1;
        float bestDistance = reach;
        for (int i = nearest; i != -1; i = _npc.Creatures[i].NextInRadius)
        {
            var candidate = _npc.Creatures[i];
            // The NPC itself is never taken, and kind 0 limits the search to slots below 6.
            if (i != _npc.Npc && (kind != 0 || i < 6)
                && (kind <= 0 || candidate.Kind == kind))
            {
                // A qualifying current target wins as soon as the walk meets it, even if a nearer
                // one comes later.
                if (i == creature.Target)
                    return;
                // Only a strictly nearer creature replaces the best, so it must be below reach,
                // and on a tie the earlier creature stays.
                if (X87.Below(candidate.RadiusDistance, bestDistance))
                {
                    best = i;
                    bestDistance = candidate.RadiusDistance;
                }
            }
        }
        _ = creature.Target = best;
        creature.TargetFlag = 1;
        if (best == -1)
        {
            creature.TargetFlag = 0;
            _npc.Attend(255);
        }
        else
        {
            creature.PathCost = 0;
        }
    }

    /// <summary>FindCarried: target the first party member carrying the staff, or nobody.</summary>
    public void FindMavinTarget()
    {
        var creature = _npc.Self;
        // Party order decides who is taken when several members carry the staff.
        foreach (int candidate in _npc.PartyOrder)
        {
            if (_seams.ItemSlot(_npc.Record(candidate), MavinItem) >= 0)
            {
                _ = creature.Target = candidate;
                creature.TargetFlag = 1;
                return;
            }
        }
        _ = creature.Target = -1;
        creature.TargetFlag = 0;
        _npc.Attend(255);
    }
}
