using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Journal;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// One answer's state for the member who asked: the number of
/// choices, the shared reply script to resume, and the first response
/// script.
/// </summary>
public sealed record GuildReply(int Count, int Resume, int First);

/// <summary>
/// The plain shape of <c>TalkScreenStruct</c>'s guildmaster route:
/// what it looks like to the screen code, with the script running
/// underneath (the decisions are in <see cref="GuildMachine"/>).
/// </summary>
public sealed class BuildingTalk : QUAVIRA.Core.Scripts.IGuildScriptSeams
{
    /// <summary>
    /// The pause after a member has answered or been greeted before the
    /// next line is fetched.
    /// </summary>
    public const int BlockMs = 500;
    /// <summary>max Question Wait / Send Messages.</summary>
    private const int MostWaits = 16;
    /// <summary>max Messages.</summary>
    private const int MostEvents = 16;
    /// <summary>Events on the guildmaster's own ActQueue.</summary>
    private const int ButtonEvent = 6;
    private const int ReplyEvent = 3;
    private const int ResumeEvent = 5;
    /// <summary>Member Status Waiting: the greeting.</summary>
    private const int GreetWait = 1;
    /// <summary>The party's slots.</summary>
    private const int PartySize = 6;
    /// <summary>The shop lists a stock holds.</summary>
    private const int ShopKinds = 4;

    private readonly TownParty _party;
    private readonly Lexicon _keywords;
    private readonly GuildmasterRecord _gm;
    /// <summary>
    /// The shops light, dispose, fill and replenish contexts. Fed as
    /// much as the owner wires; the default turns the interpretation off.
    /// </summary>
    public ShopStock? Stock
    {
        get => _stock;
        init
        {
            _stock = value;
            foreach (var (shop, item) in _openingShop)
                AddShopItem(shop, item);
            _openingShop.Clear();
        }
    }
    private ShopStock? _stock;
    private readonly List<(int Shop, int Item)> _openingShop = new();
    private bool _opening;
    private readonly DialogueTalk _talk;
    private readonly Inventory _inventory;
    private readonly QUAVIRA.Core.Items.RestrictedItems _restricted;
    private readonly Characters.Levels _levels;
    private readonly IReadOnlyList<SpellPlace> _spells;
    private readonly IBuildingSeams _seams;
    private readonly QUAVIRA.Core.Journal.IJournalEntries? _journal;
    /// <summary>max Members Waiting: the queue's capacity, never more.</summary>
    private const int MostQueued = 127;
    /// <summary>"Waiting for answer".</summary>
    private const int WaitsForAnswer = 10000000;
    /// <summary>time/25 + 500.</summary>
    private const int MsPerChar = 25;
    /// <summary>clock(500).</summary>
    private const int MsLeast = 500;
    /// <summary>COL_LINE: the pen for a person's name.</summary>
    private const char NameColour = '\x07';
    /// <summary>COL_NPCLINE.</summary>
    private const char MemberColour = '\n';
    /// <summary>COL_TEXT: the body pen, both styles.</summary>
    private const char TextColour = '\x01';
    private readonly MessageTables _messages;
    private bool _showing;
    /// <summary>
    /// Ms left: zero means next, -1 means done for the frame, the
    /// "Waiting for answer" sentinel means an answer is pending, and
    /// anything between is how much longer the line stays.
    /// </summary>
    private int _timer;
    private readonly GuildCombatLines _combat;

    /// <summary>The lines spoken so far.</summary>
    public List<string> Lines { get; } = new();

    /// <summary>Each member's unanswered question, or null.</summary>
    public GuildReply?[] Replies { get; } = new GuildReply?[PartySize];

    /// <summary>The keywords the last response offered.</summary>
    public List<int> ResponseKeys { get; } = new();

    public BuildingTalk(int number, string name, DialogueScript script,
        TownParty party, WorldStates states, short[] npcStatus,
        Inventory inventory, Characters.Levels levels,
        IReadOnlyList<SpellPlace> spells,
        QUAVIRA.Core.Items.RestrictedItems restricted,
        GameRandom random, IBuildingSeams seams,
        IJournalEntries? journal = null, Lexicon? keywords = null,
        MessageTables? messages = null)
    {
        _messages = messages ?? new MessageTables();
        // The shared tables are cleared on entry as well as in Close, so no earlier guildmaster
        // line carries into this visit.
        _messages.ClearForGuildmaster();
        _combat = new GuildCombatLines(Lines);
        _keywords = keywords ?? Lexicon.Empty;
        _restricted = restricted;
        _journal = journal;
        Number = number;
        Name = name;
        _party = party;
        _inventory = inventory;
        _levels = levels;
        _spells = spells;
        _seams = seams;
        var context = new Characters.Party();
        foreach (var slot in party.Order)
            context[slot] = party.Records[slot];
        _talk = new DialogueTalk(context, states, npcStatus, party.Guild);
        _talk.Local.AddRange(party.Order);
        _gm = new GuildmasterRecord { Id = number, Script = script };
        _talk.Cursor.Code = script.Code;
        // Every field the script seams touch (_combat, _keywords, _party, _messages and the rest)
        // must be assigned above, because Run calls back into this object before the constructor
        // returns.
        _machine = new GuildMachine(_talk, _gm, random, this);
        // Init-only properties are set only after the constructor, so during this first run Stock,
        // Speech and Voice are still null and AddShopItem holds its calls until Stock is set.
        _opening = true;
        _machine.Run();
        _opening = false;
        // The machine runs at once: the first lines wait in the queue
        // for the queue's own turn to speak them.
    }
    private readonly GuildMachine _machine;

    public int Number { get; }

    public string Name { get; }

    public IReadOnlyList<(int Kind, int MsLeft)> Waiting =>
        _gm.Waits.Select(w => ((int)w.Kind, w.MsLeft)).ToList();
    /// <summary>
    /// <c>NoText</c> at the machine's level: how long before a member's
    /// next line may be fetched (<see cref="GuildMachine"/>).
    /// </summary>
    public int Blocked { get; set; }

    /// <summary>
    /// The voice layer the display is wired to: NPC slots first, then
    /// the party's. Optional (a guildmaster building without a seams).
    /// </summary>
    public QUAVIRA.Core.Speech.SpeechQueue? Speech { get; init; }
    /// <summary>
    /// The room's guardian voices: the Let party speak (Speech Text)
    /// lines fetched per speaker.
    /// </summary>
    public Composition.WalkSpeechDriver? Voice { get; init; }

    /// <summary>
    /// Advance the guardians' voices one frame.
    /// </summary>
    public void Hear(int frameMs)
    {
        Voice?.Advance(frameMs);
    }
    public IReadOnlyList<string> Answers(int member)
    {
        var reply = Replies[member];
        return reply is null
            ? Array.Empty<string>()
            : Enumerable.Range(0, reply.Count)
                .Select(k => Decode(reply.First + k, member)).ToList();
    }

    /// <summary>
    /// Say Hello: the greeting goes to the guildmaster's waits and the
    /// member's next line waits out the beat.
    /// </summary>
    public void Greet(int member)
    {
        Blocked = BlockMs;
        _gm.Waits.Add(new()
        {
            Member = (short)member, Kind = GreetWait,
            Resume = 0, MsLeft = 0,
        });
        // A full wait list drops the entry rather than overflowing.
        if (_gm.Waits.Count >= MostWaits)
            _gm.Waits.RemoveAt(_gm.Waits.Count - 1);
    }

    public void Button(int member, int button) => ItemButton(member, button, 0);

    public void ItemButton(int member, int button, int item)
    {
        // The sixteenth pending event throws, and nothing is added.
        if (_gm.Events.Count >= MostEvents)
            throw new ScriptFault("GM ActQueue Size exceeded");
        _gm.Events.Add(new((short)member, ButtonEvent, 0, (short)button, (short)item));
    }
    public void Frame(int frameMs)
    {
        _machine.Frame(frameMs);
    }

    /// <summary>
    /// The guildmaster's message queue.
    /// </summary>
    private QUAVIRA.Core.Scripts.NpcMessageQueue Queue => _messages.Queue;
    /// <summary>Anyone is still to speak.</summary>
    public bool Queued => Queue.Count > 0;

    /// <summary>
    /// Who is speaking now: the keeper's slot when the keeper line is
    /// showing, else the member's, else nobody.
    /// </summary>
    public int Speaker => Showing is null
        ? -1
        : VoiceSlot(Number, Queue[0].Member, Queue[0].Line);

    public static int VoiceSlot(int keeper, int member, int line)
        => keeper >= 0 && line != -1 || member is < 0 or >= PartySize
            ? keeper + PartySize
            : member;
    /// <summary>
    /// The name and line on screen, or null between lines.
    /// </summary>
    public string? Showing => !_showing || _timer == 0 || Queue.Count == 0
        ? null
        : Encoding.Latin1.GetString(Queue[0].Text ?? []);

    /// <summary>
    /// One frame of the queue's own timer (<c>CookMsgEvents</c>): hold
    /// a line for its length, move on when the voice has done with it,
    /// and start the next queued line.
    /// </summary>
    public void QueueTurn(int frameMs)
    {
        if (_combat.Ahead)
        {
            _combat.Turn();
            // The machine went ahead into a fight, but the shop beside
            // it is still open on an answered question's line: that
            // line finishes before the fight speaks.
            if (_combat.ShopAhead && _showing && _timer == 0)
                Start();
        }
        else if (_showing)
        {
            if (_timer > 0)
            {
                // Without a voice the timer ticks on; a voice that has
                // finished ends the line at once.
                if (_timer != WaitsForAnswer)
                {
                    var slot = VoiceSlot(Number, Queue[0].Member, Queue[0].Line);
                    // A negative slot or an unwired speech layer counts as no voice (-1), so the
                    // timer runs alone.
                    var bit = slot < 0 || Speech is null
                        ? (sbyte)-1 : Speech.TalkBit(slot);
                    if (bit == -1)
                        _timer = _timer <= frameMs || _timer - frameMs < 1
                            ? -1 : _timer - frameMs;
                    else if (bit == 0)
                        _timer = -1;
                }
            }
            else if (_timer == -1)
            {
                Terminate();
                _combat.ShopDone();
                _combat.Start();
            }
            else
                Start();
        }
        // A queued line is picked up to be started on the next turn.
        if (Queue.Count > 0 && !_showing)
        {
            _showing = true;
            _timer = 0;
            _combat.ShopQueued();
        }
        Speech?.Check();
    }

    /// <summary>
    /// Put the front of the queue on screen: voice it, time it, journal
    /// it, and hold it up while its question waits for an answer.
    /// </summary>
    private void Start()
    {
        var message = Queue[0];
        // Any line other than -1 comes from Say. Echoes and restricted-item drops use -1 and fall
        // to the member branch.
        if (message.Line != -1)
            // The keeper's own voiced line.
            Speech?.Queue(Number + PartySize, (short)message.Line,
                QUAVIRA.Core.Speech.SpeechQueue.Guildmaster);
        else if (message.Member is >= 0 and < PartySize)
            // Speaker says with his own line showing, even when it was
            // fetched early.
            Speech?.TimeIt(message.Member);
        // CookMsgEvents' countdown: 25 ms a character plus 500.
        _timer = MsPerChar * (message.Text?.Length ?? 0) + MsLeast;
        // Only member lines are journalled (member -1 is skipped), and only while the talk's
        // journal flag is set.
        if (message.Member != -1 && _talk.Journal)
            _journal?.GuildmasterEntry(
                _talk.Journal, _talk.JournalAll != 0,
                Number, message.Member, message.Line,
                message.Text ?? [], _party.Order);
        if (message.Answers <= 0)
            return;
        // Only Say queues lines with Answers above zero, so Member here is the talking member and
        // lies within 0..5.
        Replies[message.Member] = new(
            message.Answers, message.Resume, message.Response);
        // The bookkeeping only: the answer schedules the resume itself.
        _messages.Ids.Take(message.Id);
        message.Resume = 0;
        // Answered queues' own countdown: keeps the line up until the
        // answer ends it.
        _timer = WaitsForAnswer;
    }

    /// <summary>
    /// End the current line: off the screen, and a pending resume
    /// scheduled.
    /// </summary>
    private void Terminate()
    {
        _showing = false;
        _timer = 0;
        var message = Queue[0];
        // Only when the line asked nothing: an answer schedules its own
        // resume.
        if (message.Resume != 0 && message.Answers == 0
            && _messages.Ids.Take(message.Id))
        {
            // The throw comes before RemoveAt, so the line stays at the front of the queue.
            if (_gm.Events.Count >= MostEvents)
                throw new ScriptFault("GM ActQueue Size exceeded");
            _gm.Events.Add(new((short)message.Member, ResumeEvent, (short)message.Resume, 0, 0));
        }
        Queue.RemoveAt(0);
    }

    /// <summary>
    /// The member's marked choice: the question is answered, the resume
    /// node is scheduled, and the reply goes back to the machine.
    /// </summary>
    public void Answer(int member, int value)
    {
        var reply = Replies[member];
        if (reply is null) return;
        Blocked = BlockMs;
        // Any out-of-range value falls to the last choice: with Count 3, both 7 and -1 give 2.
        // Count is at least 1 because Start stores a reply only when Answers is above zero.
        var chosen = value < 0 || value >= reply.Count ? reply.Count - 1 : value;
        if (_gm.Events.Count >= MostEvents)
            throw new ScriptFault("GM ActQueue Size exceeded");
        _gm.Events.Add(new((short)member, ReplyEvent, (short)reply.Resume, (short)chosen, (short)reply.First));
        Replies[member] = null;
        // The answered line still showing ends at once.
        if (_showing && _timer == WaitsForAnswer && Queue.Count > 0 && Queue[0].Answers > 0)
            _timer = -1;
    }

    /// <summary>
    /// CheckTalkMode's guildmaster block step: 500 ms at a time while
    /// the member has an unanswered question and no answer field, held
    /// while the queue holds anyone's line, else decaying by the frame.
    /// </summary>
    public int CheckBlock(bool answerField, int member, bool queued, int frameMs)
        => Blocked = CheckBlock(Blocked, Replies[member] is not null,
            answerField, queued, frameMs);

    /// <summary>
    /// A member with an open question is held at 500 ms until an answer field shows, which drops
    /// the block to 0. Any queued line freezes the count. Otherwise it decays by the frame: 500
    /// with a 16 ms frame gives 484, and 10 gives 0.
    /// </summary>
    public static int CheckBlock(int blocked, bool replyLocked,
        bool answerField, bool queued, int frameMs)
    {
        if (replyLocked)
            return answerField ? 0 : BlockMs;
        if (queued)
            return blocked;
        return blocked > frameMs ? blocked - frameMs : 0;
    }

    private string Decode(int text, int member)
    {
        var strings = _gm.Script.Strings;
        // An index outside the script's strings gives an empty answer rather than a fault.
        if (text < 0 || text >= strings.Count)
            return "";
        // $N resolves against the member whose answers are shown.
        var name = _party.Records[member]?.NameText ?? "";
        // Only the bytes before the first NUL are used. A missing party record turns $N into an
        // empty name.
        return Encoding.Latin1.GetString(strings[text])
            .Split('\0')[0].Replace("$N", name, StringComparison.Ordinal);
    }

    public void Say(int text, int resume, int replies, int firstAnswer)
    {
        var member = _talk.Member;
        var strings = _gm.Script.Strings;
        // An index outside the strings returns before the clear, so ResponseKeys keeps the
        // previous response's keywords.
        if (text < 0 || text >= strings.Count)
            return;
        ResponseKeys.Clear();
        // The response's own text plays line by line as the keeper's.
        GuildReplyText.Response(strings[text],
            _party.Records[member]?.NameText ?? "", _keywords,
            line =>
            {
                // The combat narration gets the line without pen characters; only the queued copy
                // is coloured.
                _combat.Said(Name + ": " + line);
                // Passing the string index as the line marks this as the keeper's voiced line in
                // Start and in VoiceSlot.
                Display($"{NameColour}{Name}: {TextColour}{line}",
                    member, resume, replies, firstAnswer, text);
            },
            ResponseKeys.Add);
    }

    /// <summary>
    /// A script's bare <c>Display Name</c> queues its text to play in
    /// the combat narration.
    /// </summary>
    public void Notice(string text)
        => _combat.Queue(Name + ": " + text);
    /// <summary>
    /// The member's own choice played as a line: shown in the member's
    /// colour with trailing dots.
    /// </summary>
    public void EchoReply(int member, int answer)
    {
        var name = _party.Records[member]?.NameText ?? "";
        var text = $"{name}: {Decode(answer, member)}...";
        _combat.Said(text);
        Display($"{MemberColour}{name}: {TextColour}{Decode(answer, member)}...",
            member, 0, 0, 0);
    }
    private void Display(string text, int member, int resume, int answers, int first, int line = -1)
    {
        // The pending id links an answered line to its resume event.
        var id = _messages.Ids.Allocate(resume, Number);
        if (Queue.Count >= MostQueued)
            // The full queue drops the line.
            return;
        Queue.Add(new()
        {
            Text = Encoding.Latin1.GetBytes(text), Npc = Number, Member = member,
            Resume = resume, Answers = answers, Line = line,
            Response = first, Id = id,
        });
    }

    public void Close() => _messages.ClearForGuildmaster();

    /// <summary>
    /// Leave the building: the guild keeps no pending events between
    /// visits.
    /// </summary>
    public void PurgeMessages()
    {
        // Only slots in the party order are cleared.
        foreach (var slot in _party.Order)
            Replies[slot] = null;
        var index = 0;
        if (_showing)
        {
            // The showing line stays at the front with its resume gone and its timer at -1. The
            // next turn terminates it without scheduling a resume event.
            if (Queue[0].Resume != 0)
                _messages.Ids.Take(Queue[0].Id);
            Queue[0].Resume = 0;
            _timer = -1;
            index = 1;
        }
        // Each dropped line that still owned a resume gives its id back.
        while (Queue.Count > index)
        {
            if (Queue[index].Resume != 0)
                _messages.Ids.Take(Queue[index].Id);
            Queue.RemoveAt(index);
        }
    }

    public void PurgeWaits(int gm, int member)
    {
    }

    public void Talk(int eventIndex)
    {
    }

    public bool KeyMatches(int text)
    {
        return false;
    }

    public void Journal(int member, int key, int text)
    {
        var strings = _gm.Script.Strings;
        // The entry is cut at the first NUL, and the member is passed as both of the first two
        // arguments.
        if (text >= 0 && text < strings.Count)
            _journal?.Entry(member, member, key, -1,
                strings[text].TakeWhile(b => b != 0).ToArray());
    }

    public void ExperienceLine(int member, int amount)
    {
        // Nothing extra to queue here.
    }

    public void LeaveBuilding()
    {
        // The building's own Leave key: closes the visit.
        _seams.Leave();
    }

    // ---- the shared shop section -------------------------------------

    public void AddShopItem(int shop, int item)
    {
        if (Stock is null && _opening && shop is >= 0 and < ShopKinds)
            _openingShop.Add((shop, item));
        if (Stock is null || shop is < 0 or >= ShopKinds) return;
        var list = Stock.List[shop];
        var at = Array.FindIndex(list.Ids, id => id == item);
        if (at < 0)
        {
            // An id of zero or below marks a free slot. Its count is reset before the increment,
            // so a new item starts at 1.
            at = Array.FindIndex(list.Ids, id => id <= 0);
            if (at < 0) return; // full
            list.Counts[at] = 0;
            list.Ids[at] = (short)item;
        }
        // A known item only gains a count. For ids [5, 0, …], adding 7 fills slot 1 with count 1,
        // and adding 5 raises slot 0's count.
        list.Counts[at]++;
    }

    public void GiveItem(Characters.PartyMember member, int item)
        => _inventory.Give(member, -1, item, ItemSource.Whole, null, out _);

    public void TakeItem(Characters.PartyMember member, int item)
        => _inventory.Take(member, -1, item);

    public void TakeQuantity(Characters.PartyMember member, int item, int count)
        => ItemQuantities.Take(member, _inventory.Maker.Kinds, item, count,
            _inventory.Load);

    public void GiveGold(Characters.PartyMember member, int gold)
        => _inventory.GiveGold(member, -1, gold);

    public void TakeGold(Characters.PartyMember member, int gold)
        => _inventory.TakeGold(member, -1, gold);

    public int ItemSlot(Characters.PartyMember member, int item)
        => Inventory.Find(member, item);

    public int Quantity(Characters.PartyMember member, int item)
        => ItemQuantities.Count(member, _inventory.Maker.Kinds, item);

    public bool HasTrait(Characters.PartyMember member, int trait)
        => member.HasTrait((Characters.Trait)trait);

    public void GiveTrait(Characters.PartyMember member, int trait)
        => Composition.PartyTraits.Give(member, trait);

    public void TakeTrait(Characters.PartyMember member, int trait)
        => Characters.Levels.TakeTrait(member, trait);

    public bool HasSpell(Characters.PartyMember member, int spell)
        => _levels.Knows(member, spell);

    public void LearnSpell(Characters.PartyMember member, int spell)
        // The guildmaster teaches the same way a spell book does.
        => ItemUse.LearnSpell(member, _spells, spell);

    public void ForgetSpell(Characters.PartyMember member, int spell)
        => _levels.Forget(member, spell);

    public int SkillLevel(Characters.PartyMember member, int skill)
        => member.SkillLevel((Characters.Skill)skill);

    public int RoleTrait(Characters.PartyMember member)
        => Characters.Levels.RoleTrait(member);

    public void Relevel(Characters.PartyMember member)
        => _levels.ReachedLevel(member, settled: true);

    /// <summary>
    /// The guild drop at its own points (<see cref="WW.Core.Items.RestrictedItems"/>):
    /// each is a queued line, spoken once the keeper's own queue moves.
    /// </summary>
    public void DropRestricted(Characters.PartyMember member, int slot)
    {
        foreach (var line in _restricted.RemoveAll(member))
        {
            _combat.Said(line);
            // The slot given becomes the line's member, so it voices and journals as that member.
            Display($"{TextColour}{line}", slot, 0, 0, 0);
        }
    }
}
