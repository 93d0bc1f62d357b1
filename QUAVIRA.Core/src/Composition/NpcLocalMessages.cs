/*
 * Turns a creature's script calls into conversation state shared through the NpcTalk and
 * NpcMessages objects given to the constructor. Lock and Adios set and release a member's
 * ReplyLock entry. Reply and MessageDone add acts to the creature's bounded action list through
 * QueueAct. Display and Response add text lines to the shared message queue. Response allocates a
 * message id, chooses the steered member when answers are offered and the dialogue member
 * otherwise, and shows the line only when Concerns finds that member involved.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Composition;

// Reactions raised from a creature's own scripts
public sealed class NpcLocalMessages
{
    /// <summary>
    /// Display drops any new line once the shared queue already holds this many.
    /// </summary>
    public const int MostQueued = 127;
    private const short Greeting = 1;
    private const short Leaving = 11;
    private const short Resumed = 10;
    private const short Replied = 8;
    /// <summary>
    /// Capacity of a creature's NpcActions array as QueueAct treats it.
    /// </summary>
    private const int MostActs = 16;
    private const int MsPerSecond = 1000;
    private const int Nobody = -1;
    private const int TalkHoldMs = 60000;

    private readonly NpcTalk npc;
    private readonly NpcMessages messages;

    /// <summary>
    /// LocalPlayerHere starts true, so MessageDone queues resumes until a caller clears it.
    /// </summary>
    public NpcLocalMessages(NpcTalk npc, NpcMessages messages)
    {
        this.npc = npc;
        this.messages = messages;
        LocalPlayerHere = true;
    }

    /// <summary>
    /// Reads and writes straight through to the Last field of the shared message id table.
    /// </summary>
    public int LastId { get => messages.Tables.Ids.Last; set => messages.Tables.Ids.Last = value; }
    public bool LocalPlayerHere { get; set; }

    // Raised for the member each time a reply is asked of him.
    public Action<int>? LexiconCleared { get; set; }

    /// <summary>
    /// The lock records which NPC is waiting on this member, with resume, answer count and response
    /// narrowed to short, then raises LexiconCleared.
    /// </summary>
    public void Lock(int npcSlot, int member, int resume, int answers, int response)
    {
        ReplyLock reply = messages.Replies[member];
        reply.Waiting = ReplyLockState.Waiting;
        reply.Npc = (short)npcSlot;
        reply.Extra = (short)resume;
        reply.Answers = (short)answers;
        reply.Response = (short)response;
        LexiconCleared?.Invoke(member);
    }

    public void Reply(int npcSlot, int member, int extra, int answer, int response)
    {
        // The chosen answer rides in the act's data, the caller's extra goes into Resume, and
        // response goes into Extra.
        QueueAct(npc.Creatures[npcSlot], new NpcAction((short)member, Replied, (short)answer)
            { Resume = (short)extra, Extra = (short)response });
    }

    public void MessageDone(int npcSlot, int member, int resume, int id)
    {
        // Nothing is queued when no local player is present or the message id is not valid in the
        // tables.
        if (!LocalPlayerHere || !messages.ValidId(id)) return;
        Creature creature = npc.Creatures[npcSlot];
        // Only an in-use creature that is not yet Dead and has a Mind gets the Resumed act.
        if (creature.InUse == 0 || creature.DeathState >= DeathStates.Dead ||
            creature.Mind == null)
            return;
        QueueAct(creature, new NpcAction((short)member, Resumed, 0)
            { Resume = (short)resume });
    }

    // There are only 16 action slots; when they are full, the newest act that
    // isn't a greeting, reply, resume or leave-taking makes room, and if there
    // is none the new act is dropped.
    private static void QueueAct(Creature c, in NpcAction act)
    {
        // Example: with 16 acts whose last two are Greeting and Replied, p stops at index 13 if
        // that act is ordinary. That act is removed, acts 14 and 15 shift down, and the new act
        // lands at index 15.
        if (c.NpcActionCount >= MostActs)
        {
            int p = c.NpcActionCount - 1;
            while (p >= 0 && c.NpcActions[p].Act is Greeting or Replied or Resumed or Leaving)
                p--;
            if (p < 0) return;
            c.NpcActionCount--;
            for (int n = p; n < c.NpcActionCount; n++) c.NpcActions[n] = c.NpcActions[n + 1];
        }
        c.NpcActions[c.NpcActionCount++] = act;
    }

    public void Adios(int npcSlot, int member)
    {
        ReplyLock reply = messages.Replies[member];
        // A held lock is released only when it belongs to this NPC, so a lock held by another NPC
        // stays in place.
        if (reply.Waiting != ReplyLockState.Free && reply.Npc == npcSlot)
            messages.ReleaseReplyLock(npcSlot, member, reply.Response);
        Creature creature = npc.Creatures[npcSlot];
        NpcMind mind = creature.Mind
            ?? throw new ScriptFault($"creature {npcSlot} says goodbye without an NPC record");
        // The member must wait the NPC's idle time before the next approach, for example 30 idle
        // seconds gives 30000 ms.
        creature.NpcWait[member] = mind.IdleSeconds * MsPerSecond;
        creature.NpcBusyFor[member] = 0;
        creature.NpcGreeted[member] = 0;
        // Target is dropped only when the NPC record isn't talking to this member. A null Npc
        // record counts as talking to member 0.
        if (creature.Target == member && (creature.Npc?.TalkingTo ?? 0) != member)
            creature.Target = Nobody;
    }

    public void Display(byte[] text, int npcSlot, int member, int resume, int answers, int line, int id,
        int response)
    {
        // The text is copied, so later changes to the caller's buffer leave the queued line
        // unchanged.
        if (messages.Queue.Count >= MostQueued) return;
        messages.Queue.Add(new NpcMessage
        {
            Text = text.ToArray(),
            Npc = npcSlot,
            Member = member,
            Resume = resume,
            Answers = answers,
            Line = line,
            Id = id,
            Response = response
        });
    }

    public void Response(byte[] text, int npcSlot, int resume, int answers, int line, int response)
    {
        // The id is allocated even when Concerns rejects the line and nothing is displayed.
        int id = messages.Tables.Ids.Allocate(resume, npcSlot);
        int victim = answers > 0 ? messages.Steered : npc.Dialogue.Member;
        if (Concerns(npcSlot, npc.Npc, victim))
            Display(text, npcSlot, victim, resume, answers, line, id, response);
        if (npc.Npc != Nobody && npc.Creatures[npc.Npc].Mind != null &&
            npc.Creatures[npc.Npc].Npc?.TalkingTo == Nobody)
            // Let the response play its full length even with nobody able to hear it
            npc.StopTime = TalkHoldMs;
    }

    /// <summary>
    /// Returns true at the first party member who is the addressee. It also returns true when the
    /// running NPC is in use, has a Mind and has greeted any party member. The greeting test is
    /// skipped when either slot is Nobody.
    /// </summary>
    private bool Concerns(int npcSlot, int running, int member)
    {
        foreach (int m in npc.PartyOrder)
        {
            if (m == member) return true;
            if (npcSlot == Nobody || running == Nobody) continue;
            Creature c = npc.Creatures[running];
            if (c is { Mind: not null } && c.InUse != 0 && c.NpcGreeted[m] != 0) return true;
        }
        return false;
    }
}
