using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using Creature = QUAVIRA.Core.Physics.Creature;

namespace QUAVIRA.Core.Scripts;

// NPC bubble speech: the queue of pending messages, the reply locks each member holds, the message ids,
// and the checks that decide whether a queued message may be spoken now.
/// <summary>Everything the NPC speech operations need apart from the record itself.</summary>
public sealed class NpcMessages
{
    readonly NpcTalk _npc;
    readonly INpcTalkSeams _seams;

    /// <param name="replyWaiting">The column holding each member's Waiting value.</param>
    /// <param name="replyNpc">The column holding each member's Npc value.</param>
    public NpcMessages(NpcTalk npc, INpcTalkSeams seams, short[] replyWaiting = null, short[] replyNpc = null)
    {
        _npc = npc; _seams = seams;
        Tables = new MessageTables();
        // A column that is not supplied gets its own six-entry array.
        Replies = Locks(replyWaiting ?? new short[Slots], replyNpc ?? new short[Slots]);
    }

    public const int IdCount = 256;
    public const int WaitsForReply = 10000000;
    public const int EndNow = -1;
    const int Slots = 6, NoSlot = -1;
    const int MsPerLetter = 50, MsLeast = 1000;
    const ushort Talking = 8, Answering = 9;
    const float DangerReach = 5120f;
    const int IdleChat = 0x80000;
    const int NotAThreat = 0x21002003;

    public MessageTables Tables { get; set; }
    public NpcMessageQueue Queue => Tables.Queue;
    public bool Speaking { get; set; }

    // The message ids and the npc slot each was issued for.
    public int[] Ids => Tables.Ids.Ids;
    public int[] IdNpcs => Tables.Ids.Speakers;

    /// <summary>The reply locks, one per member, windowed over the two columns.</summary>
    public ReplyLock[] Replies { get; }

    static ReplyLock[] Locks(short[] waiting, short[] npc)
        => Enumerable.Range(0, Slots).Select(m => new ReplyLock(waiting, npc, m)).ToArray();

    // The member the local machine speaks for.
    public int Steered { get; set; }
    public int LocalPlayer { get; set; }

    // Each letter earns fifty milliseconds on top of one second.
    public static int Time(byte[] text)
        => (text?.Length ?? 0) * MsPerLetter + MsLeast;

    public void Pop(int index)
    {
        // An index at or past Count is ignored.
        if (index < Queue.Count) Queue.RemoveAt(index);
    }

    // Drops an npc's messages to one member, or to everyone when member is NoSlot, and releases the locks
    // it holds on them.  A message already being spoken stays but loses its resume and ends at once.
    public void Purge(int npcSlot, int member)
    {
        if (member == NoSlot)
        {
            foreach (int mem in _npc.PartyOrder) ReleaseIfLockedTo(npcSlot, mem);
        }
        else ReleaseIfLockedTo(npcSlot, member);

        int i = 0;
        while (i < Queue.Count)
        {
            var m = Queue[i];
            // && binds tighter than ||: a message is skipped when another npc speaks it, or when
            // one member is named and the message is for another.
            if (m.Npc != npcSlot || member != NoSlot && m.Member != member) { i++; continue; }
            // The id is handed to ValidId only while the message still has a resume to run.
            if (m.Resume != 0 && m.Id != 0) ValidId(m.Id);
            // The head message being spoken stays queued: its resume is cleared so Terminate runs
            // no script, and the timer ends it.
            if (i == 0 && Speaking)
            {
                m.Resume = 0;
                _seams.DialogTimer = EndNow;
                i++;
            }
            else Pop(i);
        }
    }

    void ReleaseIfLockedTo(int npcSlot, int member)
    {
        var r = Replies[member];
        if (r.Waiting != 0 && r.Npc == npcSlot) ReleaseReplyLock(npcSlot, member, r.Response);
    }

    // When nothing is being spoken, moves the first message that may be spoken to the front and speaks it;
    // messages whose npc has lost its record are dropped on the way.
    public void Check()
    {
        if (Queue.Count <= 0 || Speaking) return;
        int i = 0;
        while (i < Queue.Count)
        {
            var m = Queue[i];
            // Pop shifts later messages down, so i is not advanced. Messages with no npc are
            // always spoken.
            if (m.Npc != NoSlot && _npc.Creatures[m.Npc].Mind == null) Pop(i);
            else if (m.Npc != NoSlot && !MayBeSpoken(m)) i++;
            else
            {
                // StartDialog and Terminate only accept index 0, so the chosen message must become
                // the head before it is spoken.
                Queue.MoveToFront(i);
                _seams.Speak(m.Text);
                Speaking = true;
                return;
            }
        }
    }

    bool MayBeSpoken(NpcMessage m)
    {
        Creature speaker = _npc.Creatures[m.Npc];
        // Spoken when the steered member is greeted and no answers are wanted, or the steered
        // member is the addressee; an idle-chat npc must also pass OkToTalk.
        return (speaker.NpcGreeted[Steered] != 0 && m.Answers == 0 || Steered == m.Member)
               && ((speaker.AiFlags & IdleChat) == 0 || OkToTalk(m.Npc, m.Member));
    }

    // A greeted member who is alive and busy with anything but standing stops the talk at once.  Then any
    // live threat that is busy with a party member the npc knows, within reach and in view, stops it too.
    public bool OkToTalk(int npcSlot, int member)
    {
        var npc = _npc.Creatures[npcSlot];
        if (npc.Mind == null) return false;
        var greeted = npc.NpcGreeted;
        bool anyGreeted = false;
        foreach (int i in _npc.PartyOrder)
        {
            var m = _npc.Creatures[i];
            // The addressee counts even when not greeted.
            if (m.InUse != 0 && m.DeathState == DeathStates.Alive
                && (i == member || greeted[i] != 0))
            {
                if (m.Action > 1) return false;
                anyGreeted = true;
            }
        }
        // With nobody alive to hear, the talk may not start.
        if (!anyGreeted) return false;
        // Party slots 0 to 5 are never taken as threats.
        for (int im = Slots; im < _npc.Creatures.Count; im++)
        {
            var person = _npc.Creatures[im];
            if (person.InUse == 0 || person.DeathState != DeathStates.Alive
                || (person.AiFlags & NotAThreat) != 0) continue;
            if (person.Mind != null && person.Npc?.TalkingTo == NoSlot) continue;
            if (person.Action is Talking or Answering or 13 or 0xFFFF) continue;
            if (person.Action == 0 && person.PhaseClock == 0) continue;
            int target = person.Target;
            // Only targets in party slots matter.
            if (target < 0 || target >= Slots || _npc.Creatures[target].InUse == 0) continue;
            if ((target == member || greeted[target] != 0)
                && X87.BitsBelow(PartyMovement.PartyOrders.Distance(person.Position, _npc.Creatures[target].Position), DangerReach)
                && !_seams.ViewBlocked(im, target)) return false;
        }
        return true;
    }

    // The one who speaks the head message: its member when no npc speaks it or it has no line, else the npc.
    public int Talker(int index)
    {
        var m = First(index, "NpcMsgTalker Message INDEX != 0");
        // A member outside 0 to 5 falls through to the npc, which may itself be NoSlot.
        if (m.Npc < 0 || m.Line == NoSlot)
        {
            int member = m.Member;
            if (member >= 0 && member < Slots) return member;
        }
        return m.Npc;
    }

    /// <summary>Starts speaking the head message; returns its time in milliseconds, WaitsForReply while a reply is owed, or EndNow.</summary>
    public int StartDialog(int index)
    {
        var m = First(index, "NpcMsgStartDialog Message INDEX != 0");
        int npcSlot = m.Npc;
        // Returns without setting Speaking when the npc has no creature or no record.
        if (npcSlot != NoSlot && (_npc.Creatures[npcSlot].InUse == 0 || _npc.Creatures[npcSlot].Mind == null)) return EndNow;

        Speaking = true;
        if (npcSlot != NoSlot && m.Line != NoSlot) _seams.PlayLine(npcSlot, m.Line);
        else if (m.Member >= 0 && m.Member < Slots) _seams.TimeMemberLine(m.Member);

        _seams.AddKeys(m.Text, npcSlot, m.Member);
        // A member's own line, with no npc speaking it, is given no timed deadline.
        int deadline = npcSlot != NoSlot || m.Member == NoSlot ? Time(m.Text) : NoSlot;
        if (npcSlot != NoSlot && m.Line != NoSlot) _seams.TalkAnimation(npcSlot, start: true);
        if (npcSlot != NoSlot && m.Member != NoSlot) _seams.JournalEntry(npcSlot, m.Member, m.Line, m.Text);

        if (npcSlot != NoSlot && m.Answers != 0)
        {
            _seams.LockReply(npcSlot, m.Member, m.Resume, m.Answers, m.Response);
            deadline = WaitsForReply;
            // Clearing Resume afterwards keeps Purge from handing the id to ValidId a second time.
            if (m.Resume != 0 && m.Id != 0) ValidId(m.Id);
            m.Resume = 0;
        }
        return deadline;
    }

    /// <summary>Ends the head message, resumes its script for a local listener, and drops it.</summary>
    public void Terminate(int index)
    {
        // The index is checked before Speaking is cleared.
        if (index != 0) throw new ScriptFault("NpcMsgTerminate Message INDEX != 0");
        Speaking = false;
        // Speaking is cleared even when the queue is empty.
        if (Queue.Count <= 0) return;

        var m = Queue[0];
        if (m.Npc != NoSlot)
        {
            var speaker = _npc.Creatures[m.Npc];
            if (speaker != null && speaker.InUse != 0 && speaker.Mind != null)
            {
                if (m.Line != NoSlot) _seams.TalkAnimation(m.Npc, start: false);
                if (m.Resume != 0 && m.Answers == 0)
                {
                    // The addressee when the local player owns it, otherwise the first greeted
                    // member the local player owns.
                    int listener = _npc.Record(m.Member).Player == LocalPlayer ? m.Member : LocalListener(speaker);
                    if (listener != NoSlot) _seams.MessageDone(m.Npc, listener, m.Resume, m.Id);
                }
            }
        }
        // The head is dropped even when its speaker is gone.
        Pop(0);
    }

    // The first greeted member the local player owns; NoSlot when there is none.
    int LocalListener(Creature speaker)
    {
        foreach (int mem in _npc.PartyOrder)
            if (_npc.Record(mem).Player == LocalPlayer && speaker.NpcGreeted[mem] != 0) return mem;
        return NoSlot;
    }

    NpcMessage First(int index, string fault) => index == 0 ? Queue[0] : throw new ScriptFault(fault);

    public void AddId(int id, int npcSlot) => Tables.Ids.Add(id, npcSlot);

    public bool ValidId(int id) => Tables.Ids.Take(id);

    /// <summary>
    /// Only the ids are zeroed; IdNpcs keeps its slots.
    /// </summary>
    public void PurgeIds() => Array.Clear(Ids);

    // Clears the member's Waiting.  If the local player owns the member and the head message is being spoken
    // while it waits for this very reply, the dialogue timer ends it.
    public void ReleaseReplyLock(int npcSlot, int member, int response)
    {
        // Waiting is cleared before the owner test, so members owned by other players are released
        // too.
        Replies[member].Waiting = 0;
        if (_npc.Record(member).Player != LocalPlayer) return;
        _seams.LexiconChanged();
        if (Speaking && _seams.DialogTimer == WaitsForReply && Queue.Count > 0)
        {
            var m = Queue[0];
            // Npc, member and response must all match, so a different owed reply is left running.
            if (m != null && m.Answers != 0 && m.Npc == npcSlot && m.Member == member && m.Response == response)
                _seams.DialogTimer = EndNow;
        }
    }

    // Sends the reply when the member is waiting, with an answer out of range taken as the last one, and
    // releases the lock either way.
    public void OpReply(int npcSlot, int member, int extra, int answer, int response)
    {
        var r = Replies[member];
        if (r.Waiting != 0)
        {
            // With three answers, an answer of 7 or -1 becomes 2.
            if (answer < 0 || answer >= r.Answers) answer = r.Answers - 1;
            _seams.Reply(npcSlot, member, extra, answer, response);
        }
        // The lock is released even when the member was not waiting.
        ReleaseReplyLock(npcSlot, member, response);
    }

    // OpReply with the lock's own npc, extra and response, and its last answer.
    public void AbortReply(int member)
    {
        var r = Replies[member];
        // Passes the last answer; OpReply clamps it if it is out of range.
        OpReply(r.Npc, member, r.Extra, r.Answers - 1, r.Response);
    }
}
