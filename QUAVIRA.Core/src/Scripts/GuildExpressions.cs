using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The quest-flag, paper-doll, gold and item expressions.
///
/// The account reaches for its randomiser, the seams, the flags and the table it serves. All
/// of it is mutable statics at the seam; here they enter as named fields.
///
/// 1.0.1 0BE8:5040..5080 the mutable statics. 8E9F the flags enumerator, 8F04 its
///   reader, 8F52 the randomiser, 8ED7 the bit test, 8FD1 the item counter; the seams are the
///   rows of the two emulators' dispatch (the DX5 remaps deliberately diverge).
/// </summary>
public sealed class GuildExpressions
{
    private readonly DialogueTalk _talk;
    private readonly GuildmasterRecord _gm;
    private readonly GameRandom _random;
    private readonly IGuildScriptSeams _seams;

    /// <summary>The readers, by kind.</summary>
    private readonly System.Func<int>[] _kinds;

    public GuildExpressions(
        DialogueTalk talk,
        GuildmasterRecord gm,
        GameRandom random,
        IGuildScriptSeams seams)
    {
        _talk = talk;
        _gm = gm;
        _random = random;
        _seams = seams;
        // The array index is the kind byte, so order is the format. For example, Zero4 is kind 8,
        // the two Zero entries are kinds 19 and 20, and UniqueBit is kind 30. Inserting or
        // reordering shifts every later kind.
        _kinds =
        [
            Flag, Random, Gender, Clan, Role, Alignment, Life, NpcState, Zero4, Register,
            WorldState, HasItem, NoItem, Gold, ActItem, ActGold, RegisterOf, Attitude,
            AttitudeOf, Zero, Zero, LocalHasItem, ActButton, QuestFlag, GuildRank, RoleMark,
            Timer, Quantity, LocalQuestFlag, LocalQuantity, UniqueBit,
        ];
    }

    private ScriptCursor Cursor => _talk.Cursor;

    /// <summary>The kind values are the very ones the script bytes spell.</summary>
    public int Evaluate(int kind)
    {
        // The bound 30 must match the table's 31 entries.
        if (kind is < 0 or > 30)
            throw new ScriptFault($"GMEvalExpr_ kind {kind} beyond the table");
        return _kinds[kind]();
    }

    /// <summary>
    /// Resolved on every read, so a change to Member between expressions takes effect.
    /// </summary>
    private PartyMember Talked => _talk.Record(_talk.Member);

    /// <summary>
    /// A record selected by word: -1 is the talked-to member, a word from six on reads the
    /// fallback value instead of a record.
    /// </summary>
    private int MemberField(System.Func<PartyMember, int> field, int beyond)
    {
        // Exactly one word is read on every branch, which keeps the cursor on the next operand.
        var who = Cursor.Word();
        return who == -1 ? field(Talked)
            : who < 6 ? field(_talk.Record(who))
            : beyond;
    }

    /// <summary>
    /// Member selection for the attitude readers and the quest-flag and rank tests.
    ///
    /// 1.0.1 4F52 and 4F63.
    /// </summary>
    private PartyMember? Who(int who)
    {
        // -1 becomes the talked-to member's slot first, so that slot must itself be 0..5;
        // otherwise the caller reads zero.
        who = who == -1 ? _talk.Member : who;
        return who is < 0 or >= 6 ? null : _talk.Record(who);
    }

    private static void Check(bool bad, string what)
    {
        if (bad)
            throw new ScriptFault(what);
    }

    private int Flag()
    {
        var bit = Cursor.Word();
        // Both ends fault instead of reading zero: 32 and up here, negatives on the next line.
        Check(bit >= 32, $"GMFLAG {bit}");
        if (bit < 0)
            throw new ScriptFault($"GMFLAG {bit} before the flags");
        return _gm.Flags[bit];
    }

    private int Random() => _random.Next(Cursor.Word());

    private int Gender() => MemberField(m => m.Sex, 0);

    private int Clan() => MemberField(m => m.Race, 0);

    private int Role()
    {
        var who = Cursor.Word();
        // Unlike the other member readers, -1 faults here. A word of six or more reads zero.
        if (who == -1) throw new ScriptFault("ROLE(-1) reads the record before the party");
        return who < 6 ? _talk.Record(who).ClassCode : 0;
    }

    /// <summary>
    /// Words from six on read 50, not zero.
    /// </summary>
    private int Alignment() => MemberField(m => m.Alignment, 50);

    private int Life() => MemberField(m => m.Petrified, 0);

    /// <summary>
    /// The NPC status record the word names.
    /// </summary>
    private int NpcState() => _talk.NpcStatus[Cursor.Word()];

    /// <summary>
    /// 1.0.1 4099 item 0: skips the record's four-byte push and reads as zero.
    /// </summary>
    private int Zero4()
    {
        // The four operand bytes are skipped unread so the cursor lands on the next expression.
        Cursor.Pc += 4;
        return 0;
    }

    private static int Zero() => 0;

    private int Register()
    {
        var word = Cursor.Word();
        // Word bound 192 (24*8), then bit bound 32. Each check runs before the next word is read.
        Check(word >= 24 * 8, $"NPCREG {word}");
        var bit = Cursor.Word();
        Check(bit >= 32, $"NPCREG bit {bit}");
        return TestBit(Talked.NpcRegisters[word], bit);
    }

    /// <summary>
    /// The bit is masked to 0..31, and the final &amp;1 drops the sign, so bit 31 reads 1 when set.
    /// For example, word 0x28, bit 3 gives 1.
    /// </summary>
    private static int TestBit(uint word, int bit) => (int)word >> (bit & 31) & 1;

    private int WorldState()
    {
        var high = Cursor.Word();
        var low = Cursor.Word();
        // High and low combine as high*256+low; high 2, low 5 reads entry 517.
        return _talk.States.All[(high << 8) + low];
    }

    private int HasItem() => _seams.ItemSlot(Talked, Cursor.Word()) >= 0 ? 1 : 0;

    private int NoItem() => _seams.ItemSlot(Talked, Cursor.Word()) < 0 ? 1 : 0;

    /// <summary>
    /// Offset 58: the member's gold, zero for every index from six on.
    /// </summary>
    private int Gold() => MemberField(m => m.Gold, 0);

    private int ActItem() => _talk.ActItem;

    private int ActGold() => _talk.ActGold;

    private int RegisterOf()
    {
        var who = Cursor.Word();
        var word = Cursor.Word();
        Check(word >= 24 * 8, $"NPCREGOF {word}");
        var bit = Cursor.Word();
        Check(bit >= 32, $"NPCREGOF bit {bit}");
        // All three words are read before the member is resolved, so an absent member still leaves
        // the cursor past its operands.
        return Who(who) is { } member ? TestBit(member.NpcRegisters[word], bit) : 0;
    }

    private int Attitude() => Talked.Attitudes[Cursor.Word()];

    private int AttitudeOf()
    {
        var who = Cursor.Word();
        var npc = Cursor.Word();
        Check(npc >= 20 * 8, $"ATTITUDEOF npc {npc}");
        // Same order as RegisterOf; the npc bound is 160 (20*8).
        return Who(who) is { } member ? member.Attitudes[npc] : 0;
    }

    private int LocalHasItem()
    {
        var item = Cursor.Word();
        // Any selected member holding the item gives 1; an empty selection gives 0.
        return _talk.Local.Any(slot => _seams.ItemSlot(_talk.Record(slot), item) >= 0) ? 1 : 0;
    }

    private int ActButton() => _talk.ActButton;

    /// <summary>
    /// Word 2 is the bit, bounded only from above.
    ///
    /// 1.0.1 4E99:9E0E.
    /// </summary>
    private int QuestFlag()
    {
        var who = Cursor.Word();
        var bit = Cursor.Word();
        // The bit is checked before the member is resolved, so a bad bit faults even when the
        // member is absent.
        Check(bit >= 256, $"QFLAG {bit}");
        return Who(who) is { } member ? member.QuestFlags[bit] : 0;
    }

    /// <summary>
    /// The talked-to member's rank in a guild; an index outside the eight rank bytes is a
    /// fault.
    ///
    /// 1.0.1 4E99:A0D2.
    /// </summary>
    private int GuildRank()
    {
        var guild = Cursor.Word();
        // Only the guild word follows. There is no member selector, and the valid range is 0..7.
        Check(guild is < 0 or >= 8, $"GUILDRANK {guild}");
        return Rank(Talked, guild);
    }

    internal static void CheckRank(int guild)
    {
        if (guild < 0)
            throw new ScriptFault($"guild rank {guild}: before the ranks");
    }

    private static byte Rank(PartyMember m, int guild) => m.GuildRanks[guild];

    private int RoleMark()
    {
        var role = Cursor.Word();
        Check(role is < 0 or >= 15, $"ROLEINIT {role}");
        return Talked.RoleMarks[role];
    }

    /// <summary>
    /// Case 0 reads the member's counter in hours, case 1 the kills; any other case reads
    /// zero.
    /// </summary>
    private int Timer() => Cursor.Word() switch
    {
        0 => Talked.BareCounter / 60 / 60,
        1 => Talked.Kills,
        _ => 0,
    };

    private int Quantity() => _seams.Quantity(Talked, Cursor.Word());

    /// <summary>
    /// A nonzero sense asks whether any selected member holds that flag value; a zero sense
    /// asks that no selected member holds a nonzero flag, so an empty selection confirms.
    ///
    /// 1.0.1 4E99:9E22.
    /// </summary>
    private int LocalQuestFlag()
    {
        var bit = Cursor.Word();
        var sense = Cursor.Word();
        Check(bit >= 256, $"LOCALQFLAG {bit}");
        // A zero sense starts true, and any nonzero flag clears it. A nonzero sense starts false,
        // and any equal flag sets it. Either way, once changed the result stays. Sense 3 with
        // flags 0,3,1 gives 1; sense 0 with flags 0,2 gives 0.
        var disjunction = sense == 0 ? 1 : 0;
        foreach (var slot in _talk.Local)
        {
            var flag = _talk.Record(slot).QuestFlags[bit];
            if (sense != 0 && flag == sense) disjunction = 1;
            else if (sense == 0 && flag != sense) disjunction = 0;
        }
        return disjunction;
    }

    /// <summary>
    /// 1.0.1 4E99:9E76.
    /// </summary>
    private int LocalQuantity()
    {
        var which = Cursor.Word();
        // A sum over the selection: an empty one gives zero, and a slot listed twice counts twice.
        var count = 0;
        foreach (var slot in _talk.Local)
            count += _seams.Quantity(_talk.Record(slot), which);
        return count;
    }

    /// <summary>
    /// Only the low five bits of the word pick the bit, so word 33 tests bit 1.
    /// </summary>
    private int UniqueBit() => TestBit(_talk.UniqueBits, Cursor.Word());
}

/// <summary>
/// The glue the appendix's statics carry and the affairs composition supplies.
/// </summary>
public sealed class GuildFlags
{
    /// <summary>1.0.1 0BE8:5050 — the warship milestone sentinel.</summary>
    public int Warship { get; set; }

    /// <summary>1.0.1 0BE8:505C — uniques the niha awarded, one bit each below 1E0.</summary>
    public uint Unique { get; set; }
}
