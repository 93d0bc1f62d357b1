using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// An NPC's talk with the party: the member's words, the greetings and the waits,
/// and the run each frame. Strings are carried as byte arrays.
/// </summary>
public sealed class NpcConversation
{
    private readonly NpcTalk _npc;
    private readonly NpcMachine _machine;
    private readonly NpcActs _acts;
    private readonly Lexicon _lexicon;
    private readonly INpcTalkSeams _seams;

    private const short Shopkeeper = 65;
    private const short QuestGiver = 85;
    private const int TalkHandler = 9;
    private const int TalkAct = 9;
    private const int QuestFlag = 29;
    private const byte QuestOffered = 1;
    private const byte QuestTaken = 2;
    private const short GreetingWait = 1;
    private const short TimedWait = 0;
    private const int NoKey = -1;
    private const sbyte Leaves = 2;

    public NpcConversation(NpcTalk npc, NpcMachine machine, NpcActs acts, Lexicon lexicon, INpcTalkSeams seams)
    {
        _npc = npc;
        _machine = machine;
        _acts = acts;
        _lexicon = lexicon;
        _seams = seams;
    }

    private static ReadOnlySpan<byte> Blank => "$BLANK$"u8;
    private static ReadOnlySpan<byte> Trailing => "..."u8;

    /// <summary>
    /// A member talked to the NPC: a shopkeeper turns to the speaker, the words are
    /// keyed against the lexicon and said as the member's, and the talk handler runs.
    /// While an answer is still wanted the handler runs a second time on "$BLANK$".
    /// </summary>
    public void ProcessTalk(int actIndex)
    {
        var creature = _npc.Self;
        if (creature.Species == Shopkeeper)
        {
            // Mode 0 also clears the can-be-attacked bit before the shopkeeper turns to the
            // speaker.
            _acts.SetMode(_npc.Npc, 0, 0);
            _seams.SetTarget(_npc.Npc, _npc.Dialogue.Member);
        }
        var act = creature.NpcActions[actIndex];
        byte[] text = act.Talk
            ?? throw new ScriptFault("a talk act without a text");
        // This is set before the handler runs, and the second run below happens unless it is Clear
        // afterwards.
        _npc.Answering = TriState.Set;
        // Extra carries a key that was already found; -1 means the text is looked up here.
        int key = act.Extra;
        if (key == NoKey)
            key = _lexicon.Find(text);
        byte[] keyText = key != NoKey ? _lexicon.Key(key) : text;
        // The act gives up its text, which is still held in text.
        creature.NpcActions[actIndex] = act with { Talk = null };
        // ToArray hands over a copy, so the in-place capitalization in SayFromMember leaves text
        // and keyText (which becomes TalkString) unchanged. Empty words fall back to the key's
        // text.
        _ = SayFromMember(key, (text.Length == 0 ? keyText : text).ToArray());
        // With no talk handler the words are still said, but TalkKey and TalkString keep their old
        // values.
        if (_npc.Mind.Handlers[TalkHandler] == -1)
            return;
        _npc.TalkKey = key;
        _npc.TalkString = keyText;
        RunTalkHandler();
        if (_npc.Answering != TriState.Clear)
        {
            _npc.TalkKey = _lexicon.Find(Blank);
            // When the lexicon has no "$BLANK$" entry, the key is -1 and the string is a fresh
            // copy of "$BLANK$".
            _npc.TalkString = _npc.TalkKey != NoKey ? _lexicon.Key(_npc.TalkKey) : [.. Blank];
            RunTalkHandler();
        }
    }

    private void RunTalkHandler()
    {
        _npc.Dialogue.Cursor.Pc = _npc.Mind.Handlers[TalkHandler];
        _machine.Run();
    }

    /// <summary>
    /// Capitalize, add the trailing dots when the text has no end mark, and say it to
    /// the member, with the key when there is one.
    /// </summary>
    public byte[] SayFromMember(int key, byte[] text)
    {
        // This changes the caller's array. E.g. "hello" becomes "Hello...", "yes?" becomes "Yes?",
        // and empty text becomes "...".
        if (text.Length > 0 && text[0] is >= (byte)'a' and <= (byte)'z')
            text[0] -= 32;
        bool terminated = text.Length > 0
            && text[^1] is (byte)'!' or (byte)'.' or (byte)'?';
        byte[] spoken = terminated ? text : [.. text, .. Trailing];
        _seams.MemberSays(_npc.Npc, _npc.Dialogue.Member, spoken);
        if (key != NoKey)
            _seams.TellKey(_npc.Npc, _npc.Dialogue.Member, key);
        return spoken;
    }

    /// <summary>
    /// Whether one of the first <paramref name="count"/> acts is talk from this member.
    /// </summary>
    public bool PriorTalk(int npcSlot, int member, int count)
    {
        var creature = _npc.Creatures[npcSlot];
        if (creature.Mind is null)
            return false;
        // count must not exceed the length of the act array.
        for (int i = 0; i < count; i++)
        {
            var act = creature.NpcActions[i];
            if (act.Act == TalkAct && act.By == member)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Link the member and the group and queue a greeting wait. The quest giver also
    /// marks an offered quest as taken for everyone in the party.
    /// </summary>
    public void Greet(int npcSlot, int member)
    {
        var creature = _npc.Creatures[npcSlot];
        var mind = creature.Mind
            ?? throw new ScriptFault($"creature {npcSlot} greets without an NPC record");
        // A full list of 16 waits stops everything here, including the link and the quest update.
        if (mind.Waits.Count >= 16)
            return;
        Link(creature, member);
        mind.Waits.Add(new ScriptWait
        {
            Member = (short)member,
            Kind = GreetingWait,
            Resume = 0,
            MsLeft = 0,
        });
        if (creature.Species != QuestGiver)
            return;
        // Every party member's flag moves from offered to taken, whether linked or not; in
        // multiplayer only the controller sends the change.
        foreach (int p in _npc.PartyOrder)
        {
            var candidate = _npc.Record(p);
            if (candidate.QuestFlags[QuestFlag] == QuestOffered)
            {
                candidate.QuestFlags[QuestFlag] = QuestTaken;
                if (_npc.MultiPlayer && _npc.Controller)
                    _seams.TellQuestFlag(p, QuestFlag);
            }
        }
    }

    /// <summary>
    /// Link this member and everyone in his group, clearing the busy time and each
    /// one's busy and wait values.
    /// </summary>
    public void Link(Creature c, int member)
    {
        LinkOne(c, member);
        c.Npc = c.Npc.GetValueOrDefault() with { BusyTime = 0 };
        byte group = _npc.Record(member).Group;
        // The member's own group is matched again here, so the member is reset twice, which
        // changes nothing.
        foreach (int other in _npc.PartyOrder)
        {
            if (_npc.Record(other).Group == group)
                LinkOne(c, other);
        }
    }

    private static void LinkOne(Creature c, int member)
    {
        c.NpcGreeted[member] = 1;
        c.NpcBusyFor[member] = 0;
        c.NpcWait[member] = 0;
    }

    /// <summary>
    /// Keep the speaking member's first greeting wait and drop every other wait of theirs.
    /// </summary>
    public void DropWaits(NpcMind mind)
    {
        int speaking = _npc.Dialogue.Member;
        bool seenAnswer = false;
        int index = 0;
        // The index moves on only when a wait is kept, since RemoveAt shifts the rest down.
        while (index < mind.Waits.Count)
        {
            var wait = mind.Waits[index];
            if (wait.Member != speaking)
            {
                index++;
                continue;
            }
            if (wait.Kind == GreetingWait && !seenAnswer)
            {
                seenAnswer = true;
                index++;
            }
            else
            {
                mind.Waits.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Drop this member's waits; a timed wait is handed to another greeted member when
    /// there is one.
    /// </summary>
    public void PurgeWaits(int npcSlot, int member)
    {
        var creature = _npc.Creatures[npcSlot];
        NpcMind? mind = creature.Mind;
        if (mind is null)
            return;
        int index = 0;
        while (index < mind.Waits.Count)
        {
            var wait = mind.Waits[index];
            if (wait.Member != member)
            {
                index++;
                continue;
            }
            int other = wait.Kind == TimedWait
                ? _npc.PartyOrder.FindIndex(slot => slot != member && creature.NpcGreeted[slot] != 0)
                : -1;
            if (other < 0)
                mind.Waits.RemoveAt(index);
            else
            {
                wait.Member = (short)_npc.PartyOrder[other];
                index++;
            }
        }
    }

    /// <summary>
    /// Count the stop time down and run each active NPC for the frame. In a
    /// multiplayer game only the controller runs them.
    /// </summary>
    public void RunFrame(IReadOnlyList<int> active, int frameMs)
    {
        if (_npc.MultiPlayer && !_npc.Controller)
            return;
        // The count stops at zero, e.g. 40 ms left with 16 ms frames gives 24, then 8, then 0.
        // Nothing counts down on a non-controller.
        _npc.StopTime = _npc.StopTime > frameMs ? _npc.StopTime - frameMs : 0;
        foreach (int slot in active)
            RunOne(slot, frameMs);
    }

    private void RunOne(int slot, int frameMs)
    {
        var creature = _npc.Creatures[slot];
        _npc.TalkString = null;
        // Npc and NpcNumber are set before the frame runs because the expressions read them.
        _npc.Npc = slot;
        _npc.NpcNumber = creature.Species;
        var mind = _npc.Mind;
        _npc.Dialogue.Cursor.Code = mind.Script.Code;
        _machine.Frame(frameMs);
        // This is taken before LeaveGroup, which can call Alone and reset RunState to 0; an NPC
        // that was leaving then still vanishes at the end.
        sbyte before = (sbyte)mind.RunState;
        for (int i = 0; i < mind.Leaving.Count; i++)
            _acts.LeaveGroup(slot, mind.Leaving[i]);
        mind.Leaving.Clear();
        sbyte state = (sbyte)mind.RunState;
        if (state != 0)
        {
            _seams.LeaveAll(slot);
            if (state == Leaves)
                Vanish(slot, creature);
            mind.Present = 0;
            return;
        }
        bool linked = false;
        foreach (int p in _npc.PartyOrder)
        {
            if (creature.NpcGreeted[p] != 0)
            {
                // A petrified greeted member gets a farewell and does not keep the NPC linked.
                if (_npc.Record(p).Petrified != 0)
                    _seams.Adios(slot, p);
                else
                    linked = true;
            }
        }
        // Alone runs only on the change from present to not present, not on every frame without
        // company.
        if (mind.Present != 0 && !linked)
            _acts.Alone(slot);
        mind.Present = linked ? 1 : 0;
        if (before == Leaves)
            Vanish(slot, creature);
    }

    private void Vanish(int slot, Creature c)
    {
        // Only a creature without the collidable bit vanishes.
        if ((c.AiFlags & CreatureFlags.VanishStarted) == 0)
        {
            _seams.Vanish(slot);
            c.AiFlags |= CreatureFlags.VanishStarted;
        }
    }
}
