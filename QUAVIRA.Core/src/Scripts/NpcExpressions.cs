/*
 * Evaluates one kind of expression from an NPC's bytecode by calling the delegate that the
 * constructor stored at that kind's index in a 37-entry table. Each delegate reads its own
 * operands from the dialogue cursor with Word, so the cursor must sit on the first operand when
 * Evaluate is called, and the operands are consumed in order. Values come from the NPC's mind and
 * creature slot, the record of the member being talked to, other party records, or the script
 * seams for items, traits and weapon range. Creature operands of -3, -2 and -1 are resolved per
 * kind, and not every kind resolves all three.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The 37 kinds of expression an NPC's bytecode can test. A creature operand of -3
/// means the NPC's target, -2 the NPC itself and -1 the member being talked to.
/// </summary>
public sealed class NpcExpressions
{
    private readonly NpcTalk _npc;
    private readonly GameRandom _random;
    private readonly INpcScriptSeams _seams;
    /// <summary>
    /// Indexed by expression kind, so the order of entries is the numbering the bytecode uses;
    /// entries 2 to 5 are the Fact readers, for example entry 5 giving 50 for a creature with no
    /// template.
    /// </summary>
    private readonly Func<int>[] _kinds;

    private const float HomeReach = 1024f;
    /// <summary>
    /// Equals 1/1024; a length of 3000 scales to about 2.93 before Chop turns it into the reported
    /// distance.
    /// </summary>
    private const double PerStep = 0.0009765625;

    public NpcExpressions(NpcTalk npc, GameRandom random, INpcScriptSeams seams)
    {
        _npc = npc;
        _random = random;
        _seams = seams;
        _kinds =
        [
            Flag, Random,
            () => Fact(
                sex => sex.Sex,
                template => template.Gender,
                0),
            () => Fact(
                race => race.Race,
                template => template.Clan,
                0),
            () => Fact(
                occupation => occupation.ClassCode,
                template => template.Role,
                0,
                talkedBroken: true),
            () => Fact(
                reputation => reputation.Alignment,
                template => template.Alignment,
                50),
            State, NpcTimer, Zero4, Register, WorldState, HasItem, NoItem,
            Gold, ActItem, ActGold, RegisterOf,
            Attitude, AttitudeOf, AtHome, InTalk, ActionWord,
            Target, TargetIsMember, TargetDistance, HitPointsLost, HitPoints, MaxHitPoints,
            InRange, Busy, NpcHasItem, PartyHasItem,
            NpcRegister, QuestFlag, PartyQuestFlag, HasTrait, MindBit,
        ];
    }

    /// <summary>
    /// The kinds past the table's end are a program fault, since the compiler would
    /// never have written one.
    /// </summary>
    public int Evaluate(int kind)
    {
        // Rejects negative kinds as well as those past the 37 entries, which run from 0 to 36.
        if (kind is < 0 or > 36)
            throw new ScriptFault($"EvalExpr_ kind {kind} beyond the table");
        return _kinds[kind]();
    }

    private ScriptCursor Cursor => _npc.Dialogue.Cursor;
    private int Member => _npc.Dialogue.Member;
    private PartyMember Talked => _npc.Record(Member);

    /// <summary>
    /// Throws only when the condition holds; the message names the operand that was out of range.
    /// </summary>
    private static void Check(bool bad, string what)
    {
        if (bad)
            throw new ScriptFault(what);
    }

    /// <summary>Np08ex: the shift goes through x86, which masks the count to five bits.</summary>
    private static int TestBit(uint word, int bit) =>
        ((int)word & 1 << (bit & 31)) != 0 ? 1 : 0;

    /// <summary>The script's character number: -3 means the NPC's target, -2 the NPC, -1 the member talked to.</summary>
    private int CreatureWho(int who)
    {
        if (who == -3)
            who = _npc.Self.Target;
        return who switch
        {
            -2 => _npc.Npc,
            -1 => Member,
            _ => who,
        };
    }

    private int Flag()
    {
        int bit = Cursor.Word();
        // Valid flag numbers are 0 to 31; values from 32 up fail here and negative ones on the
        // next check.
        Check(bit >= 32, $"NPC Flag# {bit} Out Of Bounds");
        if (bit < 0)
            throw new ScriptFault($"NPC Flag# {bit} before the flags");
        return _npc.Mind.Flags[bit];
    }

    /// <summary>
    /// The single operand is the bound handed to GameRandom.Next.
    /// </summary>
    private int Random() => _random.Next(Cursor.Word());

    private int Fact(
        Func<PartyMember, int> sheet,
        Func<CreatureType, int> template,
        int none,
        bool talkedBroken = false)
    {
        int who = Cursor.Word();
        // The target can itself be -1 or -2, and is then treated like those operands below.
        if (who == -3)
            who = _npc.Self.Target;
        if (who == -2)
            return template(_npc.Self.Type
                ?? throw new ScriptFault("the NPC has no template"));
        if (who == -1)
        {
            // With talkedBroken set, asking about the talked member faults instead of reading the
            // sheet.
            if (talkedBroken)
                throw new ScriptFault("STAT1C(-1) reads the record before the party");
            return sheet(Talked);
        }
        // Slots below 6 are party members and are read from their character sheet.
        if (who < 6)
            return sheet(_npc.Record(who));
        var type = _npc.Creatures[who].Type;
        // A creature with no template gives the none value: 0, or 50 for alignment.
        return type is null ? none : template(type);
    }

    private int State() => _npc.Creatures[CreatureWho(Cursor.Word())].DeathState;

    private int NpcTimer()
    {
        int slot = Cursor.Word();
        // -2 maps to the NPC's species number; any other value indexes the status table directly.
        return _npc.Dialogue.NpcStatus[slot == -2 ? _npc.NpcNumber : slot];
    }

    private int Zero4()
    {
        // Moves the cursor four positions without reading them and always yields 0.
        Cursor.Pc += 4;
        return 0;
    }

    private int Register()
    {
        int bit = Cursor.Word();
        Check(bit >= 32, $"PCREG bit {bit}");
        // Tests one bit of the talked member's register for this NPC's number.
        return TestBit(Talked.NpcRegisters[_npc.NpcNumber], bit);
    }

    private int WorldState()
    {
        int kind = Cursor.Word();
        int index = Cursor.Word();
        // Kind selects a block of 256 entries, so kind 2 with index 5 reads entry 517.
        return _npc.Dialogue.States.All[(kind << 8) + index];
    }

    /// <summary>IF_HAS_ITEM and IF_NO_ITEM share a count compare and differ only in which way it goes.</summary>
    private int HasItem() => _seams.ItemSlot(Talked, Cursor.Word()) >= 0 ? 1 : 0;
    private int NoItem() => _seams.ItemSlot(Talked, Cursor.Word()) < 0 ? 1 : 0;

    private int Gold()
    {
        int who = Cursor.Word();
        if (who == -3)
            who = _npc.Self.Target;
        // Creatures outside the party carry no gold here and report 0.
        return who switch
        {
            -2 => _npc.Mind.Purse,
            -1 => Talked.Gold,
            < 6 => _npc.Record(who).Gold,
            _ => 0,
        };
    }

    private int ActItem() => _npc.Dialogue.ActItem;
    private int ActGold() => _npc.Dialogue.ActGold;

    private PartyMember? MemberWho(int who)
    {
        if (who == -3)
            who = _npc.Self.Target;
        who = who == -1 ? Member : who;
        // Null outside slots 0 to 5, and each caller turns that into 0.
        return who is >= 0 and < 6 ? _npc.Record(who) : null;
    }

    private int RegisterOf()
    {
        int who = Cursor.Word();
        int bit = Cursor.Word();
        Check(bit >= 32, $"PCREGOF bit {bit}");
        var member = MemberWho(who);
        return member is null ? 0 : TestBit(member.NpcRegisters[_npc.NpcNumber], bit);
    }

    private int Attitude() => Talked.Attitudes[_npc.NpcNumber];

    private int AttitudeOf()
    {
        var member = MemberWho(Cursor.Word());
        return member is null ? 0 : member.Attitudes[_npc.NpcNumber];
    }

    private int AtHome()
    {
        var creature = _npc.Self;
        var position = _npc.World.CreatureObjects[_npc.Npc].CollisionBase;
        // Without HeadUnder the goal's height is replaced by the NPC's own, so only horizontal
        // distance counts.
        var anchor = (creature.Flags & MoveFlags.HeadUnder) != 0
            ? creature.WalkGoal
            : creature.WalkGoal with { Y = position.Y };
        // At home when the distance is not above 1024.
        return !X87.BitsAbove(Length(position, anchor), HomeReach) ? 1 : 0;
    }

    private static float Length(Vec3 from, Vec3 to)
    {
        var d = QUAVIRA.Core.Collision.VectorMath.Delta(from, to);
        return (float)X87.Sqrt(QUAVIRA.Core.Collision.VectorMath.Dot(d, d));
    }

    private int InTalk()
    {
        // A member counts only when linked and with a death state below 3.
        bool Talking(int m) => _npc.Linked(m) && _npc.Creatures[m].DeathState < 3;
        int who = Cursor.Word();
        if (who == -3)
            who = _npc.Self.Target;
        if (who == -1)
        {
            // -1 asks whether anyone in the party is in the talk, not just the talked member.
            foreach (int member in _npc.PartyOrder)
            {
                if (Talking(member))
                    return 1;
            }
            return 0;
        }
        return who is >= 0 and < 6 && Talking(who) ? 1 : 0;
    }

    /// <summary>
    /// The cast makes the ready action 0xFFFF read as -1.
    /// </summary>
    private int ActionWord() => (short)_npc.Self.Action;
    private int Target() => _npc.Self.Target;
    private int TargetIsMember() =>
        _npc.Self.Target is >= 0 and < 6 ? 1 : 0;

    /// <summary>1000 rather than an unsigned cast when there is no target or it is no longer standing.</summary>
    private int TargetDistance()
    {
        int target = _npc.Self.Target;
        // No target, a free slot or any nonzero death state gives 1000.
        if (target == -1 || _npc.Creatures[target].InUse == 0
            || _npc.Creatures[target].DeathState != 0)
        {
            return 1000;
        }
        return X87.Chop(
            Length(_npc.World.CreatureObjects[target].CollisionBase,
                _npc.World.CreatureObjects[_npc.Npc].CollisionBase) * PerStep);
    }

    private int HitPointsLost()
    {
        var c = _npc.Creatures[CreatureWho(Cursor.Word())];
        int lost = c.MaxHitPoints - c.HitPoints;
        // Clamped, so hit points above the maximum give 0 rather than a negative number.
        return lost >= 0 ? lost : 0;
    }

    private int HitPoints() => _npc.Creatures[CreatureWho(Cursor.Word())].HitPoints;
    private int MaxHitPoints() => _npc.Creatures[CreatureWho(Cursor.Word())].MaxHitPoints;

    /// <summary>Pn26_09: always false for the NPC's own slot.</summary>
    private int InRange()
    {
        int who = CreatureWho(Cursor.Word());
        // Otherwise the seam's answer is returned unchanged.
        return who == _npc.Npc ? 0 : _seams.InWeaponRange(_npc.Npc, who);
    }

    /// <summary>Whether the NPC's busy bit is set.</summary>
    private int Busy() => (_npc.Self.AiFlags & CreatureFlags.NpcBusy) != 0 ? 1 : 0;

    /// <summary>Pn26_36: the stock list is signed, the script's id match is not.</summary>
    private int NpcHasItem()
    {
        int id = Cursor.Word();
        foreach (short item in _npc.Self.NpcStock)
        {
            // Entries are compared by absolute value, so both 12 and -12 match id 12.
            if ((item < 0 ? -item : item) == id)
                return 1;
        }
        return 0;
    }

    /// <summary>Whether the member, anyone linked or anyone in the member's group carries the item.</summary>
    private int PartyHasItem()
    {
        int id = Cursor.Word();
        byte group = Talked.Group;
        foreach (int p in _npc.PartyOrder)
        {
            // The talked member is always checked; others count when linked or in the talked
            // member's group.
            if (p == Member || _npc.Linked(p) || _npc.Record(p).Group == group)
            {
                if (_seams.ItemSlot(_npc.Record(p), id) >= 0)
                    return 1;
            }
        }
        return 0;
    }

    private int NpcRegister()
    {
        int slot = Cursor.Word();
        slot = slot == -2 ? _npc.NpcNumber : slot;
        int bit = Cursor.Word();
        Check(bit >= 32, $"NPCREG bit {bit}");
        // -2 is mapped to the NPC's number first; anything outside 0 to 191 gives 0.
        return slot is >= 0 and < 192
            ? TestBit(Talked.NpcRegisters[slot], bit)
            : 0;
    }

    private int QuestFlag()
    {
        int who = Cursor.Word();
        // Only -1 is resolved here, so -3 and -2 fall outside 0 to 5 and give 0.
        who = who == -1 ? Member : who;
        int flag = Cursor.Word();
        Check(flag >= 256, $"QFLAG {flag}");
        return who is >= 0 and < 6
            ? _npc.Record(who).QuestFlags[flag]
            : 0;
    }

    private int PartyQuestFlag()
    {
        int flag = Cursor.Word();
        int test = Cursor.Word();
        Check(flag >= 256, $"PARTYQFLAG {flag}");
        // A nonzero test is true when any linked member holds exactly that value; a zero test is
        // true unless some linked member holds a nonzero value. With values 1 and 2 and test 2 the
        // result is 1, and with nobody linked it is 1 only for test 0.
        int result = test == 0 ? 1 : 0;
        foreach (int p in _npc.PartyOrder)
        {
            if (_npc.Linked(p))
            {
                byte value = _npc.Record(p).QuestFlags[flag];
                if (test != 0 && value == test)
                    result = 1;
                else if (test == 0 && value != 0)
                    result = 0;
            }
        }
        return result;
    }

    private int HasTrait()
    {
        int who = Cursor.Word();
        if (who == -3)
            who = _npc.Self.Target;
        who = who == -1 ? Member : who;
        // -2 is passed through unresolved; the trait number is the second operand.
        return _seams.Traits.HasTrait(who, Cursor.Word()) ? 1 : 0;
    }

    /// <summary>
    /// No range check: TestBit masks the bit to five bits, so bit 33 tests bit 1.
    /// </summary>
    private int MindBit() => TestBit(_npc.MindBits[_npc.NpcNumber], Cursor.Word());
}
