using System.Text;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Speech;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

// The CD talks to its NPCs off the same seams, with the same refusals: no loaded script, no
// talk, no giving. These are not two codepaths that agree — it is exactly one.
public sealed class WalkNpcTalk
{
    private const int LoadedByeRange = 10 * 1024;
    private const int LoadedGreetRange = 4 * 1024;

    // talk.c sets a creature's NpcAction to this much later, to mean "nobody".
    private const sbyte Nobody = -1;

    // The act "Talk to": the word is in the mail's Extra, the thing said in its TalkString.
    private const int TalkAct = 9;

    private const int MostChoices = 9;
    private const int NoNpc = -1;
    private const int MostTalkActs = 15;
    private const float TalkingRange = 16384f;
    private const float NearRange = 6144f;
    private const byte NameColour = 10;
    private const byte TextColour = 1;
    private const int DealSequence = 47;
    private const ushort DealAction = 15;

    private readonly List<int> _active = [];
    private readonly ObjectWorld _world;
    private readonly CreatureTable _table;
    private readonly Func<int> _steered;
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly Func<int, string> _name;
    private readonly StartingGame _start;
    private NpcChoiceKind _kind;
    private readonly List<(string Text, Action Pick)> _choices = [];

    // The NPCs whose script stopped on a fault, with what it said.
    public List<(int Npc, string Text)> Faults { get; } = [];

    // Every line said, in the order it was said.
    public List<string> Lines { get; } = [];

    public WalkNpcTalk(StartingGame start, GameState state, WorldStates states,
        WalkNpcSeams seams, TargetSearch targets, Func<int> steered, KillBook book,
        WalkInventory inventory, IItemSpellIndex itemSpells, Func<int, string> name)
    {
        var table = state.Creatures;
        var world = state.World;
        var party = state.Party;
        var random = state.Random;
        _world = world;
        _table = table;
        _start = start;
        _steered = steered;
        _kinds = inventory.Kinds;
        _name = name;
        // The reach seams get this object as a function, so they reach it only when called, after
        // the constructor has filled everything in.
        ReachSeams = new WalkNpcReachSeams(table, () => this) { ItemSpells = itemSpells };
        Reach = new NpcReach(table, world, targets, ReachSeams);
        Dialogue = new DialogueTalk(party, states, book.NpcStatus, null);

        Npc = new NpcTalk(Dialogue, table, world, party, book.ExperienceOwed);
        // The window offers these members to dialogue in the order the group was made up.
        Npc.PartyOrder.AddRange(start.PartySlots);
        TradeList = new WalkTradeList(table, Npc, inventory.Kinds);

        Seams = seams;
        Lexicon = start.Lexicon;
        Acts = new NpcActs(Npc, seams);
        Machine = new NpcMachine(Npc, Acts, random, seams);
        TalkSeams = new WalkNpcTalkSeams(this);
        Messages = new NpcMessages(Npc, TalkSeams);
        Local = new NpcLocalMessages(Npc, Messages);
        Conversation = new NpcConversation(Npc, Machine, Acts, Lexicon, TalkSeams);
        TradeSeams = new WalkNpcTradeSeams(this, inventory, party);
        Trade = new NpcTrade(Npc, inventory.Kinds,
            new TreasureRules(start.TreasureLists, inventory.Maker, random), random, TradeSeams);

        // This is set before Load runs any script, so the seams can reach this talk from the first
        // script step.
        seams.Talk = this;
        // The game's bit strings and its clock were saved with its level; they travel with it, and
        // the day comes back when the game is taken.
        for (int i = 0; i < start.NpcMindBits.Count && i < Npc.MindBits.Length; i++)
            Npc.MindBits[i] = start.NpcMindBits[i];
        Npc.StopTime = start.NpcStopTime;
        StartingMessageIds.EnterLevel(Messages.Tables, start.MessageIds);

        // Load has to stay last: LoadNpc needs Trade, and running a script needs Dialogue, Machine
        // and the mind bits and stop time set just above.
        Load(start, world);
    }

    public DialogueTalk Dialogue { get; }
    public NpcTalk Npc { get; }
    public WalkTradeList TradeList { get; }
    public NpcMachine Machine { get; }
    public NpcActs Acts { get; }
    public WalkNpcSeams Seams { get; }
    public WalkNpcTalkSeams TalkSeams { get; }
    public WalkNpcTradeSeams TradeSeams { get; }
    public Scripts.Lexicon Lexicon { get; }
    public NpcMessages Messages { get; }
    public NpcLocalMessages Local { get; }
    public NpcConversation Conversation { get; }
    public NpcTrade Trade { get; }

    // CheckGreeting, from NpcFrameTick: which NPCs notice a member of the party stepping up. It
    // runs for the steered member and every one of its followers, one at the time ("Start the
    // thing off from all the members"); a follower has no mail box, so nobody else may be told.
    public NpcReach Reach { get; }
    public WalkNpcReachSeams ReachSeams { get; }

    public void MemberMoved(int member) =>
        Reach.Greetings(member, _active, [_steered()], true);

    // When the party leaves on foot the NPC's animation stops, and its farewell comes only once the
    // pause is over.
    public void Farewells()
    {
        Reach.Farewells(Npc.PartyOrder, _active,
            Messages.Replies.Select(r => r.Waiting).ToArray(),
            Messages.Replies.Select(r => r.Npc).ToArray());
    }

    public IReadOnlyList<int> Active => _active;

    public List<int> ActiveList => _active;

    public int Said { get; internal set; }

    public (int, int)? Trading { get; internal set; }

    // The answers asked for, while the reply they belong to is still waiting on the same NPC.
    public NpcReplies? Replies
    {
        get
        {
            var asked = Asked;
            // Answers are hidden once the reply stops waiting or now waits on another NPC, so
            // stale picks never reach the messages.
            if (asked is null || Messages.Replies[asked.Member].Waiting == 0
                || Messages.Replies[asked.Member].Npc != asked.Npc) return null;
            return asked;
        }
    }

    internal NpcReplies? Asked { get; set; }

    // A level's NPCs: with no saved states every scripted creature beyond the party, as loaded;
    // otherwise the saved ones, each run from the start of its script and then given back what
    // was saved of it.
    private void Load(StartingGame start, ObjectWorld world)
    {
        var scripts = start.NpcScripts;
        if (start.NpcStates.Count == 0)
        {
            // Slots go in ascending order, so _active lists a fresh level's NPCs by slot. Slots
            // below 6 are never loaded here, whatever their species.
            foreach (int slot in world.CreatureObjects.Keys.Order())
            {
                if (slot >= 6 && HasScript(scripts, _table[slot].Species))
                {
                    LoadNpc(start, slot);
                    _active.Add(slot);
                }
            }
            return;
        }

        // Ordering by ActiveSlot rebuilds _active in the saved order, and the frame walks the NPCs
        // in that order.
        foreach (var saved in start.NpcStates.OrderBy(n => n.ActiveSlot))
        {
            var creature = _table[saved.Creature];
            // A saved state whose creature has since become another species, or one without a
            // script, is skipped and never becomes active.
            if (creature.Species != saved.Number || !HasScript(scripts, creature.Species)) continue;

            // LoadNpc clears the greeting, busy, wait and range state, so it is kept here and put
            // back after the script has run from its start.
            var kept = (Npc: creature.Npc, Greeted: creature.NpcGreeted.ToArray(),
                BusyFor: creature.NpcBusyFor.ToArray(), Wait: creature.NpcWait.ToArray(),
                GreetRange: creature.NpcGreetRange);
            LoadNpc(start, saved.Creature);
            try
            {
                RunFromTheStart(saved.Creature);
            }
            catch (ScriptFault fault)
            {
                Faults.Add((saved.Creature, fault.Message));
                continue;
            }
            finally
            {
                // This runs on a fault as well, so a faulted creature still gets its kept state
                // back. It is just never restored from the save or made active.
                creature.Npc = kept.Npc;
                kept.Greeted.CopyTo(creature.NpcGreeted, 0);
                kept.BusyFor.CopyTo(creature.NpcBusyFor, 0);
                kept.Wait.CopyTo(creature.NpcWait, 0);
                creature.NpcGreetRange = kept.GreetRange;
            }
            saved.Restore(creature, creature.Mind);
            _active.Add(saved.Creature);
        }
    }

    // A creature made while the level runs joins the talk like one loaded with it.
    public void EnterMade(int slot)
    {
        LoadNpc(_start, slot);
        // A made creature without a script still joins the active list, with no script run. One
        // whose script faults is only reported.
        if (!HasScript(_start.NpcScripts, _table[slot].Species))
        {
            _active.Add(slot);
            return;
        }
        try
        {
            RunFromTheStart(slot);
        }
        catch (ScriptFault fault)
        {
            Faults.Add((slot, fault.Message));
            return;
        }
        _active.Add(slot);
    }

    /// <summary>
    /// Species 0, numbers past the table and empty code all count as having no script.
    /// </summary>
    private static bool HasScript(IReadOnlyList<DialogueScript> scripts, int number)
        => number > 0 && number < scripts.Count && scripts[number].Code.Length != 0;

    private void LoadNpc(StartingGame start, int slot)
    {
        var creature = _table[slot];
        creature.Npc = new NpcFacts(NoNpc, 0);
        Array.Clear(creature.NpcGreeted);
        Array.Clear(creature.NpcBusyFor);
        Array.Clear(creature.NpcWait);
        // A freshly loaded NPC notices greetings within 4 * 1024 = 4096 and says farewell beyond
        // 10 * 1024 = 10240.
        creature.NpcGreetRange = LoadedGreetRange;

        // A species past the records gets the default record: no gold and no stock records, so no
        // stock is loaded below.
        var record = creature.Species < start.NpcRecords.Count
            ? start.NpcRecords[creature.Species] : default;
        creature.Mind = new NpcMind
        {
            Number = creature.Species,
            Script = creature.Species < start.NpcScripts.Count
                ? start.NpcScripts[creature.Species]
                : new DialogueScript(Array.Empty<byte>(), ScriptStrings.Empty, ScriptStrings.Empty),
            Purse = record.Gold,
            StockRecord = record.StockRecord,
            ReservedRecord = record.ReservedRecord,
            SellPercent = record.SellPercent,
            BuyPercent = record.BuyPercent,
        };
        // Loot is emptied first, so a reload never keeps a previous stock.
        Array.Clear(creature.Loot);
        if (record.StockRecord > 0 || record.ReservedRecord > 0)
            Trade.LoadStock(creature, TreasureRecord(start, record.StockRecord),
                TreasureRecord(start, record.ReservedRecord));
        creature.NpcByeRange = LoadedByeRange;
    }

    /// <summary>
    /// The mind must already be set by LoadNpc, because its script code is read here. The run
    /// starts at pc 0 with no talk string and member 0.
    /// </summary>
    private void RunFromTheStart(int slot)
    {
        Npc.Npc = slot;
        Npc.NpcNumber = _table[slot].Species;
        Npc.TalkString = null;
        Dialogue.Member = 0;
        Dialogue.Cursor.Code = _table[slot].Mind!.Script.Code;
        Dialogue.Cursor.Pc = 0;
        Machine.Run();
    }

    private static IReadOnlyList<TreasureEntry>? TreasureRecord(StartingGame start, int number)
    {
        if (number <= 0 || number >= start.TreasureRecords.Count) return null;
        return start.TreasureRecords[number];
    }

    // One frame of talk; a script that faults is reported and leaves the talk.
    public void Frame(int frameMs)
    {
        int steered = _steered();
        // The steered member can change between frames, so the messages are told who it is before
        // every run.
        Messages.Steered = steered;
        Messages.LocalPlayer = Npc.Record(steered).Player;
        try
        {
            Conversation.RunFrame(_active, frameMs);
        }
        catch (ScriptFault fault)
        {
            // Npc.Npc is whichever NPC the conversation was running when the fault came, and only
            // that one leaves _active.
            Faults.Add((Npc.Npc, fault.Message));
            _active.Remove(Npc.Npc);
        }
    }

    // What a member says: to the NPC named or the nearest one listening, else to nobody but the
    // window.
    public void SendTalk(int member, MemberLexicon lexicon, int named = NoNpc)
    {
        int selected = lexicon.Selected[member];
        // With nothing picked and nothing typed nothing is said, and the lexicon is not cleared.
        if (selected == -1 && lexicon.Typed.Count == 0) return;

        int npc = named != NoNpc ? named : NearestToTalk(member);
        // Typed words win over a picked word. The lookup gets NoNpc when nobody is near.
        int word = lexicon.Typed.Count > 0 ? lexicon.FindTyped(npc, lexicon.Typed) : selected;
        // Species 0 or a death state of 3 or more cannot hear, so the words fall back to being
        // said locally.
        if (npc != NoNpc && _table[npc].Species != 0 && _table[npc].DeathState < 3)
            Heard(npc, member, word, lexicon.Typed.ToArray());
        else
            SayLocally(member, word, lexicon);
        lexicon.Said(member);
    }

    // An NPC that greeted the member is heard from further off than one that did not.
    private int NearestToTalk(int member)
    {
        int greeted = NoNpc;
        int near = NoNpc;
        // Greeted NPCs count up to 16384 and others only up to 6144, both strictly below. Any
        // greeted NPC in range wins: one greeted at 10000 beats one not greeted at 1000.
        float greetedDistance = TalkingRange;
        float nearDistance = NearRange;
        foreach (int slot in _active)
        {
            var npc = _table[slot];
            // Only death states 0 and 2 can be talked to.
            if (npc.DeathState is not (0 or 2)) continue;

            Vec3 delta = VectorMath.Delta(_world.CreatureObjects[member].CollisionBase,
                _world.CreatureObjects[slot].CollisionBase);
            float distance = (float)X87.Sqrt(VectorMath.Dot(delta, delta));
            if (npc.NpcGreeted[member] != 0)
            {
                if (distance < greetedDistance)
                {
                    greetedDistance = distance;
                    greeted = slot;
                }
            }
            else if (distance < nearDistance)
            {
                nearDistance = distance;
                near = slot;
            }
        }
        return greeted == NoNpc ? near : greeted;
    }

    private void Heard(int npc, int member, int word, byte[] text)
    {
        var creature = _table[npc];
        // Once 15 actions are queued, further words are dropped without notice.
        if (creature.NpcActionCount >= MostTalkActs) return;
        creature.NpcActions[creature.NpcActionCount++] =
            new NpcAction((short)member, TalkAct, -1) { Extra = (short)word, Talk = text };
    }

    private void SayLocally(int member, int word, MemberLexicon lexicon)
    {
        // Word -1 means the typed text. Its capitalised copy replaces the typed buffer, so that
        // buffer holds what was shown.
        byte[] said = word == -1 ? lexicon.Typed.ToArray() : lexicon.Keys.Key(word);
        Capitalise(said);
        if (word == -1)
        {
            lexicon.Typed.Clear();
            lexicon.Typed.AddRange(said);
        }
        MemberSpeaks(member, said);
    }

    // The member's name in its colour, then the words; a line without its own end trails off.
    public void MemberSpeaks(int member, byte[] text)
    {
        var head = new List<byte> { NameColour };
        head.AddRange(Encoding.Latin1.GetBytes(_name(member)));
        head.AddRange(": "u8.ToArray());
        head.Add(TextColour);
        byte[] prefix = head.ToArray();
        Capitalise(prefix.AsSpan(1));

        byte[] line = [.. prefix, .. text];
        // A line not ending in '!', '.' or '?' gets "..." added, so "Hi" shows as the name prefix,
        // "Hi...".
        if (line.Length != 0 && line[^1] is not ((byte)'!' or (byte)'.' or (byte)'?'))
            line = [.. line, .. "..."u8.ToArray()];
        Local.Display(line, -1, member, 0, 0, -1, 0, 0);
    }

    public static void Capitalise(Span<byte> text) => NpcReplyText.UpperCaseName(text);

    // The buttons that are true now: the conversation's answers while the steered member is
    // waiting for one, otherwise none.
    public (NpcChoiceKind Kind, IReadOnlyList<string> Items) Choices()
    {
        Build();
        return (_kind, _choices.Select(c => c.Text).ToArray());
    }

    /// <summary>
    /// The list is rebuilt before indexing, so the index always means what Choices would show right
    /// now.
    /// </summary>
    public bool Pick(int index) { Build(); if (index < 0 || index >= _choices.Count) return false; _choices[index].Pick(); return true; }

    // Answering from the window: the original tag pick() at the end of dm_answer_window, which
    // files the words into the reply buffer exactly as the talked word lands.
    public bool Choose(int index)
    {
        var asked = Replies;
        // The bound here is all the answers, not the nine the window shows, so answers past the
        // ninth can still be chosen directly.
        if (asked is null || index < 0 || index >= asked.Answers.Count) return false;

        var reply = Messages.Replies[asked.Member];
        Messages.OpReply(asked.Npc, asked.Member, reply.Extra, index, reply.Response);
        return true;
    }

    // Everything the window offers, in the order it is numbered.
    private void Build()
    {
        _choices.Clear();
        int steered = _steered();
        var asked = Replies;
        // Only the steered member's question gives buttons. Another member's waiting reply shows
        // nothing.
        if (asked is not null && asked.Member == steered)
        {
            _kind = NpcChoiceKind.Answers;
            for (int i = 0; i < asked.Answers.Count && i < MostChoices; i++)
            {
                // The loop variable is shared by every pass, so each button needs its own copy, or
                // every button would pick the last value of i.
                int answer = i;
                _choices.Add((asked.Answers[i], () => Choose(answer)));
            }
            return;
        }

        _kind = NpcChoiceKind.None;
    }

    // One deal the player asked for, by where the item is.
    public void TradeEntry(int member, int npc, int tradeByte, int item)
    {
        // A negative item does nothing at all, not even the scroll below.
        if (item < 0) return;
        // The deal needs a member doing action 0 or 1, an NPC in use and NPC facts on it.
        // Otherwise only the list is scrolled.
        if (member >= 0 && npc != Nobody && _table[npc].InUse != 0
            && _table[member].Action <= 1 && _table[npc].Npc is not null)
        {
            // The exchange wants a member with its hands full of the deal beforehand; the transition
            // is chosen in code now (there is no compiled animation behind it any more), and the
            // frames it counts are the ones the resolved action ships.
            int beforehand = Animations?.ReadyAnimation(member, DealSequence) ?? 0;
            bool traded = tradeByte != 0 ? Trade.Sell(npc, member, item) : Trade.Buy(npc, member, item);
            Done(traded);
            if (traded && Animations is { } animations)
            {
                var target = _table[member];
                target.Action = DealAction; target.ActionArg = (short)DealAction;
                target.Gait = (short)target.CurrentItem; target.ActionAnimation = (short)beforehand;
                animations.PlayAnimation(member, beforehand, animations.ReadyAnimation(member, DealSequence), -1, -1);
            }
        }
        // The window no longer shows this one.
        TradeList.Scroll(member, 0);
    }

    // The animation side of a deal (CK_ActAnimation, and ready_for_receive from actions.c): the
    // window hands its sequences over, which the shipped set is the usual way to come by, and
    // read_last_frame comes back when it is one the engine ships.
    public IAnimationSets? Animations { get; set; }

    private void Done(bool traded)
    {
        if (traded) Trades++;
    }

    // The name of an item, for a line; blank names get the kind's number, written plainly in place
    // of %s.
    public string KindName(int kind)
    {
        // Kind 0 and kinds past the table get "item N". Otherwise the name runs to its first NUL,
        // or to the end without one.
        if (kind <= 0 || kind >= _kinds.Count) return $"item {kind}";
        byte[] name = _kinds[kind].Name;
        int end = Array.IndexOf(name, (byte)0);
        return Encoding.Latin1.GetString(name, 0, end < 0 ? name.Length : end);
    }

    internal string Name(int slot) => _name(slot);

    public int Trades { get; internal set; }
}

public sealed class WalkNpcTalkSeams : INpcTalkSeams
{
    private WalkNpcTalk _talk;
    // The original's view_check mask: anything between the two (act.c ViewCheck).
    private const int ViewFlags = 12;
    private const int NoLine = -1;

    public WalkNpcTalkSeams(WalkNpcTalk talk)
    {
        _talk = talk;
    }

    // The message window and its timeout, and the queue of voiced lines behind it: a scene's lines
    // run in turn, each for the length of its own voice. Absent from a tool that has no renderer.
    public WalkMessages? Dialog { get; set; }

    public SpeechQueue? Speech { get; set; }

    // The talk animation turns a creature toward what it is saying to (actions.c TalkManager): a
    // human one that does, where the seamless ones have the mouth and nothing else.
    public TalkGestures? Gestures { get; set; }

    public System.Action<int, int, int>? Target { get; set; }

    public Func<int, int, int>? ViewLine { get; set; }

    public Action<int>? LeaveAllRule { get; set; }

    // Vanishing removes the NPC from the world; the outlines are the only things the engine models
    // of that world, and they leave with it.
    public Action<int>? VanishRule { get; set; }

    // npc_unwrite_fragment and Wait's window: the reply hook's window stays where the message put it
    // until the scene's voice has been heard out.
    public int DialogTimer
    {
        // Without a dialog the timer reads as 0 and writes are dropped.
        get => Dialog?.Queue.Timer ?? 0;
        set { if (Dialog is { } dialog) dialog.Queue.Timer = value; }
    }

    public void Speak(byte[] text)
    {
        // Every spoken line is counted, even a null one, which is recorded as an empty string.
        _talk.Said++;
        _talk.Lines.Add(text is null ? "" : Latin1(text));
        // The voiced line and what the print line showed of it (W_TalkTimer, which became the
        // original's timeout): the line's own length, until the player presses a key (msg null) or
        // the next line's queueing bound takes over; a bare print closes whatever was open.
        if (Dialog is { } dialog) dialog.NpcLine(text);
        else { _talk.Messages.StartDialog(0); _talk.Messages.Terminate(0); }
    }

    public void MemberSays(int npc, int member, byte[] text)
    {
        _talk.Lines.Add(_talk.Name(member) + ": " + Latin1(text));
        _talk.Local.Response(NpcReplyText.Said(Encoding.Latin1.GetBytes(_talk.Name(member)), text),
            npc, 0, 0, NoLine, 0);
    }

    public void LexiconChanged() { }

    public void PlayLine(int npc, int line) => Speech?.Queue(npc, (short)line, 67);

    public void TimeMemberLine(int member) => Speech?.TimeIt(member);

    public Action<byte[], int, int>? KeysHeard { get; set; }

    // The member's latest line, as found for the player's keys (any voice begins it again, post.c
    // AddKeys): the lexicon's newest words, a usage, and the keywords the sentence used.
    public void AddKeys(byte[] text, int npc, int member) => KeysHeard?.Invoke(text, npc, member);

    // The mouth plays while it talks ("This was only during the transition", fire.c talk_anim);
    // the originals whose transition has the mouth moving fold it into the line they speak.
    public void TalkAnimation(int npc, bool start)
    {
        if (start) Gestures?.Talk(npc, true);
        else Gestures?.End(npc);
    }

    // The game's own account of what was said, as the scene produced it (PostScriptLine): the
    // server when one listens, or the record file post.c falls back to when there is none.
    public Action<int, int, int, byte[]>? Journal { get; set; }

    public void JournalEntry(int npc, int member, int line, byte[] text) => Journal?.Invoke(npc, member, line, text);

    // The questbook numbers a thought refers to (BIT_POPOVER): the keys in full, and a quest's
    // flag in the low bits of its number.
    public void TellKey(int npc, int member, int key) { }

    public void TellQuestFlag(int member, int flag) { }

    public void Adios(int npc, int member) => _talk.Local.Adios(npc, member);

    // The text of a message is NUL-terminated; the window shows what precedes the NUL.
    internal static string Latin1(byte[] text)
    {
        int end = Array.IndexOf(text, (byte)0);
        return Encoding.Latin1.GetString(text, 0, end < 0 ? text.Length : end);
    }

    /// <summary>
    /// Without a view test nothing is ever blocked. Otherwise either of the bits in 12 (4 or 8)
    /// blocks.
    /// </summary>
    public bool ViewBlocked(int from, int to) => ViewLine is not null && (ViewLine(from, to) & ViewFlags) != 0;

    public void SetTarget(int creature, int target) => Target?.Invoke(creature, target, 1);

    public void LeaveAll(int npc) => LeaveAllRule?.Invoke(npc);

    public void Vanish(int creature) => VanishRule?.Invoke(creature);

    // The reply the original arms when it speaks: the words come back beside the NPC's own
    // script text (one word short of what the script carries, near its end), and the window
    // waits for the numbered picks (DM_ANSWERWINDOW over that list).
    public void LockReply(int npc, int member, int resume, int answers, int response)
    {
        _talk.Local.Lock(npc, member, resume, answers, response);
        var script = _talk.Npc.Creatures[npc].Mind?.Script.Code ?? [];
        // Zero or negative answers give no texts, but the question is still recorded.
        string[] texts = new string[answers > 0 ? answers : 0];
        for (int i = 0; i < texts.Length; i++)
        {
            // The answer words sit just before resume, two bytes each, little-endian. With resume
            // 100 and 3 answers they are read at 94, 96 and 98.
            int word = resume - 2 * (answers - i);
            int index = word >= 0 && word + 1 < script.Length
                ? (short)(script[word] | script[word + 1] << 8) : response + i;
            var mind = _talk.Npc.Creatures[npc].Mind;
            texts[i] = mind is not null && index >= 0 && index < mind.Script.Strings.Count
                ? Latin1(mind.Script.Strings[index]) : $"(answer {i + 1})";
        }
        // This replaces any earlier question. The Replies getter decides whether it is still
        // current.
        _talk.Asked = new NpcReplies(npc, member, resume, response, texts);
    }

    public void Reply(int npc, int member, int extra, int answer, int response)
        => _talk.Local.Reply(npc, member, extra, answer, response);

    public void MessageDone(int npc, int member, int resume, int id)
        => _talk.Local.MessageDone(npc, member, resume, id);
}

// What issues deals with an item: who changes hands for it and which check allows it, the
// original's select_trade_reaction over _NPC_React (laws.c). A reaction nobody hooked makes
// the item's judgement decide the deal, as where it stood before the laws existed.
public sealed class WalkNpcTradeSeams : INpcTradeSeams
{
    // First of the item-name lines the original numbers, where PrintLineAdd's choice stands.
    private const int CannotPayLine = 32;

    private WalkNpcTalk _talk;
    private WalkInventory _inventory;
    private Party _party;

    public WalkNpcTradeSeams(WalkNpcTalk talk, WalkInventory inventory, Party party)
    {
        _talk = talk;
        _inventory = inventory;
        _party = party;
    }

    public Action<int, int, int, int>? React { get; set; }

    public Action<string>? Show { get; set; }

    // The price the expert-trader skill shows for the kind a member would sell (npc_trade_open_
    // for_member's query): its sale price for a member that exists — 0 otherwise.
    public int SalePrice(int member, int kind, int slot)
        => (uint)member < _inventory.Members.Count && _inventory.Members[member] is { } m
            ? new ShopPrices(_inventory.Kinds).Price(m, kind, slot, PriceFor.Sale) : 0;

    // What the laws can see: one truth, the walk's carried set — so strength, luck and the
    // traits beyond skills hold consistently with what battle and magic read.
    public ITraitQueries? Traits { get; set; } = NoTraits.Instance;

    // npc_react over its hook list, in arrival order; nobody listening means the deal decides.
    public void NpcReacts(int npc, int by, int act, int argument)
        => React?.Invoke(npc, by, act, argument);

    public void Gold(int member, int amount) => _inventory.Inventory.ChangeGold(member, amount);

    public void GiveItem(int member, int kind)
    {
        // A party slot holding nobody gets nothing.
        if (_party[member] is { } given)
            _inventory.Inventory.Give(given, member, kind, ItemSource.Whole, null, out _);
    }

    public void RemoveItem(int member, int slot) => _inventory.Inventory.Remove(member, slot);

    public void TellStock(int npc, int entry, int kind, int price) { }

    public void TellRegisters(int npcNumber, int member) { }

    // What a wallet without the price shows (T_CANT_PAY): the member as a subject, whose name the
    // device fills like any other member line.
    public Action<int, int, string>? MemberTalk { get; set; }

    public void CannotPay(int member) => MemberTalk?.Invoke(member, CannotPayLine, "");

    // The line's own words, with the item and the price filled in: the shell hands over the
    // formatted line, which a tool without a renderer leaves blank.
    public Func<TradeLine, int, int, int, string>? TradeText { get; set; }

    // The game said it: into the scene and, with a device, where the player can read it.
    public void Line(TradeLine line, int member, int kind, int price)
        => Line(TradeText?.Invoke(line, member, kind, price) ?? string.Empty);

    private void Line(string line)
    {
        _talk.Lines.Add(line);
        Show?.Invoke(line);
    }
}

// The shrine's governor, reading the walk's own things: which bsps are loaded (the Bsps
// dialect's band test), where the shrine is, how many images there will ever be, and a beam
// laid through the geometry a step brought onto the graph — the first beam in the game.
public sealed class WalkObeliskSeams : IObeliskSeams, IPropAnimationSeams
{
    private Func<int> _loadedBsps;
    private Func<int, bool> _bspLoaded;
    private Func<int, Vec3> _bspOrigin;
    private Func<WalkEffects> _effects;
    private const int NoTargetYet = -2;
    private const int ShrineBsp = 1;
    private const int BeamKind = 45;

    public WalkObeliskSeams(Func<int> loadedBsps, Func<int, bool> bspLoaded, Func<int, Vec3> bspOrigin, Func<WalkEffects> effects)
    {
        _loadedBsps = loadedBsps;
        _bspLoaded = bspLoaded;
        _bspOrigin = bspOrigin;
        _effects = effects;
    }

    public bool BspLoaded(int bsp) => _bspLoaded(bsp);

    public Vec3 ShrineOrigin() => _bspOrigin(ShrineBsp);

    public int BspCount => _loadedBsps();

    public int StartBeam(Vec3 from, Vec3 to)
        => _effects().Making.Make(BeamKind, from, to, -1, -1, -1, 0, -1, default);

    public void EndBeam(int effect) => _effects().Frame.End(effect);

    // The effect's wrote_creature_target, which the frame actions zero on arrival and only one
    // of these ends by.
    public int BeamTarget(int effect)
        => _effects().Table[effect] is { } beam ? beam.Target : NoTargetYet;

    public void ShrineNotLoaded() { }

    // The popovers following each case file's owner: ticked by def_mode, which the walk does
    // not finish, so the frame does it here.
    public void UpdateTextures(WorldObject? textured) => textured?.StepTextures();
}
