/*
 * Runs guildmaster scripts as bytecode. Run reads an opcode byte from the shared cursor, calls the
 * matching handler through _ops, and loops until a handler sets _yield. Frame first drains the
 * record's event queue, pointing the cursor at each event's resume point or at the handler ONACT
 * registered, then looks only at the front timed wait. Each handler reads its own operands inline
 * in a fixed order, so it must consume exactly its encoding's bytes or the next opcode is misread.
 * Members are resolved through _talk.Member, and effects outside the record go through _seams.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The script machine: the handlers, dispatched opcode for opcode.  It
/// reads its script through the cursor rather than passing positions
/// around.
///
///   <see cref="GuildExpressions"/> is SNEval, under <see cref="Value"/>.
///   The replies are Build_Response's, in <c>GuildReplyText</c>.  The
///   outside half lives behind <see cref="IGuildScriptSeams"/>.
/// </summary>
public sealed class GuildMachine
{
    private readonly DialogueTalk _talk;
    private readonly GuildmasterRecord _gm;
    private readonly GuildExpressions _expressions;
    private readonly IGuildScriptSeams _seams;

    /// The switch's cases, by opcode.  `Bad` takes the unassigned slots.
    private readonly Action[] _ops;

    /// <summary>
    /// Ends the Run loop. END, SAY and REPLY set it, WAIT sets it while the wait queue has room,
    /// and Run clears it on entry.
    /// </summary>
    private bool _yield;
    private int _test;                  // the IF-chain's result register
    /// <summary>
    /// Kept so that handlers shared by several opcodes (If, AddFlag, QuestFlag) can tell which
    /// opcode dispatched them, and so Bad can report the offending byte.
    /// </summary>
    private int _opcode;

    /// <summary>
    /// The floor SetRole raises each starter spell's mana pool to; a pool already above it is left
    /// alone.
    /// </summary>
    private const short StarterMana = 20;

    public GuildMachine(DialogueTalk talk, GuildmasterRecord gm, GameRandom random, IGuildScriptSeams seams)
    {
        _talk = talk;
        _gm = gm;
        _seams = seams;
        // The evaluator shares this machine's talk state, record, random source and seams, so
        // expressions see the same members and flags the handlers change.
        _expressions = new(talk, gm, random, seams);
        // The array index is the opcode. For example, 3 and 4 both reach If, 32 and 33 reach
        // AddFlag, and 35 to 37 reach QuestFlag. There are 54 entries, so any byte from 54 up is
        // routed to Bad by Run.
        _ops =
        [
            Bad, End, Bad, If, If,
            Bad, Bad, Jump, Say, Reply,
            OnReply, SetFlag, GiveItem, TakeItem, GiveGold,
            TakeGold, Skip4, OnAct, NpcCheck, SetRegister,
            SetWorldState, ModifyMember, SetRegisterOf, AddAttitude, AddAttitudeOf,
            IfKey, Wait, SetLocalRegister, ClearWaits, Skip2,
            OnExpression, Bad, AddFlag, AddFlag, PurgeMessages,
            QuestFlag, QuestFlag, QuestFlag, Exit, SetGuildRank,
            SetRoleMark, SetRole, Journal, JournalOff, Timer0,
            Timer1, TakeQuantity, JournalAll, TakeLocalItem, TakeLocalQuantity,
            AddShopItem, GiveExperience, Nothing34, SetUniqueBit,
        ];
    }

    /// <summary>
    /// The cursor lives on the talk state, so its position survives between Run calls and is what
    /// events and waits overwrite before resuming.
    /// </summary>
    private ScriptCursor Cursor => _talk.Cursor;

    private PartyMember Talked => _talk.Record(_talk.Member);

    public void Run()
    {
        _yield = false;
        while (!_yield)
        {
            _opcode = Cursor.Byte();
            // Bad throws, so the table is never indexed past its end.
            if (_opcode >= _ops.Length) Bad();
            _ops[_opcode]();
        }

        _gm.YieldMark = 0;  // stop_current_script
    }

    /// Timed waits whose countdown falls due and events waiting on the
    /// next Do.
    public void Frame(int frameMs)
    {
        // Events run first-in first-out, and all of them in one frame. An event is removed only
        // after its run returns, so events queued during a run are also handled before Frame
        // returns. An event whose run throws stays at the front.
        while (_gm.Events.Count > 0)
        {
            GuildEvent ev = _gm.Events[0];
            // Cleared for every event so that only a type 6 event carries an item and button into
            // the script.
            _talk.ActItem = 0;
            _talk.Member = ev.Member;
            if (ev.Type == 6) { _talk.ActItem = ev.Item; _talk.ActButton = ev.Choice; }

            RunEvent(ev);
            _gm.Events.RemoveAt(0);
        }

        if (_gm.Waits.Count == 0) return;

        // Check Script Wait Times touches nothing but records[0].
        ScriptWait wait = _gm.Waits[0];
        _talk.Member = wait.Member;

        // A kind 0 wait counts down. For example, 500 ms left and a 16 ms frame leaves 484 and
        // returns. Once the frame is at least the time left, it falls through and resumes. Kind 1
        // resumes on the next frame. Any other kind stays at the front and holds back the waits
        // behind it.
        if (wait.Kind == 0)             // DELAY WAIT SCRIPT
        {
            if (frameMs < wait.MsLeft)
            {
                wait.MsLeft -= frameMs;
                return;
            }
        }

        if (wait.Kind is 0 or 1)
        {
            Cursor.Pc = wait.Resume;
            // Removed before Run so that a WAIT in the resumed script queues a fresh entry instead
            // of finding this one.
            _gm.Waits.RemoveAt(0);
            Run();
        }
    }

    private void RunEvent(GuildEvent ev)
    {
        // Type 3 echoes the chosen reply and records it for ONREPLY, type 4 talks without running
        // script, and type 5 resumes at its stored point. Type 0 purges waits and then falls
        // through to the handler lookup shared by the remaining types below 8.
        switch (ev.Type)
        {
            case 3:
                _seams.EchoReply(ev.Member, ev.Choice + ev.Item);
                Cursor.Pc = ev.Resume;
                _talk.Reply = ev.Choice;
                Run();
                return;
            case 4:
                _seams.Talk(0);
                return;
            case 5:
                Cursor.Pc = ev.Resume;
                Run();
                return;
            case 0:
                _seams.PurgeWaits(_gm.Id, _talk.Member);    // purge_script_events first
                break;
        }

        if (ev.Type >= 8)
            throw new ScriptFault($"event type {ev.Type} past the handlers");

        short handler = _gm.Handlers[ev.Type];
        // A -1 entry means the script never registered a handler for this action, so the event
        // does nothing.
        if (handler != -1) { Cursor.Pc = handler; Run(); }
    }

    private static void Check(bool bad, string what)
    {
        if (bad) throw new ScriptFault(what);
    }

    private int Value()
    {
        // Subcode 0 is a literal word and subcode 1 names an expression by its byte. Any other
        // subcode yields 0 and consumes nothing past itself.
        int sub = Cursor.Byte();
        if (sub == 0) return Cursor.Word();
        if (sub == 1) return _expressions.Evaluate(Cursor.Byte());

        return 0;
    }

    /// A member by which byte selects who: -1 the one talked to.
    private PartyMember Who(int who) => _talk.Record(who == -1 ? _talk.Member : who);

    private void Bad() => throw new ScriptFault($"COMMAND ERROR: ({_opcode})");

    private void End() => _yield = true;

    // IF
    private void If()
    {
        // Operands are laid out as the expression byte, the comparison byte, then a Value operand.
        // For example, left 5, op 2 and right 7 give 1, and opcode 4 inverts that to 0.
        int left = _expressions.Evaluate(Cursor.Byte());
        int op = Cursor.Byte();
        int right = Value();

        _test = op switch
        {
            0 => left == right ? 1 : 0,
            1 => left != right ? 1 : 0,
            2 => left < right ? 1 : 0,
            3 => left > right ? 1 : 0,
            _ => _test,  // a default that never touches test
        };

        if (_opcode == 4) _test = _test == 0 ? 1 : 0;        // IF_ELSE tests the other way
        // A true test skips the three bytes that follow; a false one executes them.
        if (_test != 0) Cursor.Pc += 3;
    }

    // JUMP
    private void Jump() => Cursor.Pc = Cursor.Word();

    private void Say()
    {
        int textKey = Cursor.Word();
        _yield = true;
        // Passes the position after the operand so the caller can resume the script there later.
        _seams.Say(textKey, Cursor.Pc, 0, 0);
    }

    // REPLY
    private void Reply()
    {
        // The count is stored before it is checked, so ReplyCount holds the value even when the
        // check throws.
        int count = Cursor.Byte();
        _talk.ReplyCount = count;
        Check(count > 16, "MAX_REPLY Exceeded");

        int textKey = Cursor.Word();
        // Peeks at the first reply word as a signed little-endian 16-bit value without advancing.
        // The count words are then skipped, so a count of 3 moves the cursor 6 bytes.
        int first = (short)(Cursor.Code[Cursor.Pc] | Cursor.Code[Cursor.Pc + 1] << 8);
        Cursor.Pc += 2 * count;
        _seams.Say(textKey, Cursor.Pc, count, first);
        _yield = true;
    }

    // ONREPLY
    private void OnReply()
    {
        // Reply is set by a type 3 event. The handler reads n branch addresses and jumps to the
        // one at the reply's index, so the reply must be below n. For example, n 3 and reply 1
        // jump to the second address.
        Check(_talk.Reply == -1, "ONREPLY Not Set");
        Check(_talk.Reply < 0, $"Reply {_talk.Reply} before the branches");
        int n = Cursor.Byte();
        Check(n <= _talk.Reply, "Reply Exceeds Branches");
        Check(n > 32, "Max. Branches Exceeded");
        for (int i = 0; i < n; i++) _talk.Branch[i] = Cursor.Word();
        Cursor.Pc = _talk.Branch[_talk.Reply];
    }


    // SETFLAG
    private void SetFlag()
    {
        int flag = FlagIndex();
        // The value is truncated to 16 bits when stored.
        _gm.Flags[flag] = (short)Value();
    }

    /// An index into the 32 GMFLAG words, checked both ways.
    private int FlagIndex()
    {
        int flag = Cursor.Word();
        Check(flag >= 32, $"GMFLAG# {flag}");
        Check(flag < 0, $"GMFLAG# {flag} before the flags");
        return flag;
    }

    // GIVEITEM
    private void GiveItem() => _seams.GiveItem(Talked, Cursor.Word());

    // TAKEITEM
    private void TakeItem() => _seams.TakeItem(Talked, Cursor.Word());

    // GIVEGOLD
    private void GiveGold() => _seams.GiveGold(Talked, Cursor.Word());

    // TAKEGOLD, capped at what the member has
    private void TakeGold()
    {
        int want = Cursor.Word();
        PartyMember m = Talked;
        // For example, asking for 50 from a member holding 30 takes 30.
        _seams.TakeGold(m, want > m.Gold ? m.Gold : want);
    }

    // SHIELDSCRIPT, WEAPONSCRIPT, GIRLFRIENDSCRIPT
    private void Skip4() => Cursor.Pc += 4;

    private void Skip2() => Cursor.Pc += 2;

    // ONACT
    private void OnAct()
    {
        int action = Cursor.Byte();
        Check(action > 7, $"ONACT ACTION Out of Range ({action})");
        // Registers the script address RunEvent jumps to for this action type. The accepted range
        // 0 to 7 matches the record's eight handler slots.
        _gm.Handlers[action] = Cursor.Word();
    }

    // READY_IF_NAVAIL, READY_IF_NPC_AVAIL, GET/SET_NNPC_FLAG: NPCCHECK.  The engine only reads it
    private void NpcCheck()
    {
        // Validates and consumes three words but changes nothing.
        int npc = Cursor.Word();
        Check(npc is < 0 or >= 160, $"NPC# {npc} Out Of Bounds");
        int bit = Cursor.Word();
        Check(bit is < 0 or >= 32, $"flag {bit}");
        Cursor.Pc += 2;
    }

    private (int Record, int Bit, short On) RegisterOperands()
    {
        // The operand order is record, bit, then the on/off word.
        int record = Cursor.Word();
        Check(record is < 0 or >= 192, $"NPCREG# {record}");
        int bit = Cursor.Word();
        Check(bit is < 0 or >= 32, $"NPCREG bit {bit}");
        return (record, bit, Cursor.Word());
    }

    private static void SetBit(PartyMember m, (int Record, int Bit, short On) r)
    {
        // For example, bit 5 gives mask 0x20. A nonzero On ORs the mask in; zero clears it.
        uint b = 1u << (r.Bit & 31);
        m.NpcRegisters[r.Record] = r.On != 0 ? m.NpcRegisters[r.Record] | b : m.NpcRegisters[r.Record] & ~b;
    }

    // SET_RNPC_FLAG_VALUE_ON/OFF
    private void SetRegister() => SetBit(Talked, RegisterOperands());

    private void SetRegisterOf()
    {
        int who = Cursor.Word();
        (int Record, int Bit, short On) r = RegisterOperands();
        SetBit(Who(who), r);
    }

    private void SetLocalRegister()
    {
        (int Record, int Bit, short On) r = RegisterOperands();
        // Applies the same bit change to every member in the local party.
        foreach (int slot in _talk.Local) SetBit(_talk.Record(slot), r);
    }

    // SSkip_SetWorldState
    private void SetWorldState()
    {
        int spoke = Cursor.Word();
        Check(spoke is < 0 or >= 16, $"Spoke# {spoke}");
        int index = Cursor.Word();
        Check(index is < 0 or >= 256, $"WState# {index}");
        // Flattens spoke and index into one table position, so spoke 2, index 10 lands at 522. The
        // stored value is truncated to a byte.
        _talk.States.All[(spoke << 8) + index] = (byte)Cursor.Word();
    }

    // MOD_STAT
    private void ModifyMember()
    {
        int who = Cursor.Word();
        int kind = Cursor.Word();
        int val = Value();
        // All three operands are read before this test, so an ignored kind still leaves the cursor
        // aligned. Kind 10 passes the test and does nothing.
        if (kind is < 1 or > 10) return;              // the switch has no default

        PartyMember m = Who(who);
        // For kinds 3, 4 and 9 the value is an index rather than an amount, so it is
        // bounds-checked against the member's arrays.
        if (kind is 3 or 4) Check(val < 0 || val >= m.Abilities.Length, $"Ability# {val}");
        if (kind == 9) Check(val < 0 || val >= m.SkillPoints.Length, $"Skill# {val}");
        switch (kind)
        {
            case 1: Heal(m, val); break;
            case 2: RaiseMaxHitPoints(m, val); break;
            case 3: if (m.Abilities[val] < 24) m.Abilities[val]++; break;   // bounded at 24, so the byte cannot wrap
            case 4: if (m.Abilities[val] > 1) m.Abilities[val]--; break;   // bounded below at 1
            case 5: if (!_seams.HasTrait(m, val)) _seams.GiveTrait(m, val); break;
            case 6: if (_seams.HasTrait(m, val)) _seams.TakeTrait(m, val); break;
            case 7: if (!_seams.HasSpell(m, val)) _seams.LearnSpell(m, val); break;
            case 8: if (_seams.HasSpell(m, val)) _seams.ForgetSpell(m, val); break;
            case 9: if (_seams.SkillLevel(m, val) < 12) m.SkillPoints[val] += 10; break;
        }
    }

    private void Heal(PartyMember m, int v)
    {
        // Only a member whose Petrified value is below 3 is healed or hurt. For example, 5 hit
        // points and v -8 give -3, which sets Petrified to 3 and hit points to 0. The cap to the
        // maximum applies either way.
        if (m.Petrified < 3)
        {
            m.HitPoints = (short)(m.HitPoints + v);
            if (m.HitPoints <= 0) { m.Petrified = 3; m.HitPoints = 0; }
        }
        if (m.MaxHitPoints < m.HitPoints) m.HitPoints = m.MaxHitPoints;
        _talk.SheetsChanged = true;
    }

    private void RaiseMaxHitPoints(PartyMember m, int v)
    {
        // The maximum never drops below 1, and current hit points are pulled down to match it.
        m.MaxHitPoints = (short)(m.MaxHitPoints + v);
        if (m.MaxHitPoints < 1) m.MaxHitPoints = 1;
        if (m.HitPoints > m.MaxHitPoints) m.HitPoints = m.MaxHitPoints;
        _talk.SheetsChanged = true;
    }

    // ADD_CNPC_ATTITUDE, SNAddAttitude
    private void AddAttitude()
    {
        int npc = Cursor.Word();
        Check(npc is < 0 or >= 160, $"NPC# {npc}");
        AddAttitude(Talked, npc, Value());
    }

    private void AddAttitudeOf()
    {
        int who = Cursor.Word();
        int npc = Cursor.Word();
        Check(npc is < 0 or >= 160, $"NPC# {npc}");
        AddAttitude(Who(who), npc, Value());
    }

    private static void AddAttitude(PartyMember m, int npc, int v)
    {
        int a = m.Attitudes[npc] + v;
        // The result is clamped to -100..100, so 90 plus 25 stores 100.
        m.Attitudes[npc] = (sbyte)(a > 100 ? 100 : a < -100 ? -100 : a);
    }

    // IFKEY
    private void IfKey()
    {
        // Uses the same skip-three-bytes-on-true pattern as If.
        if (_seams.KeyMatches(Cursor.Word()))
        {
            Cursor.Pc += 3;
        }
    }

    // WAIT
    private void Wait()
    {
        int ms = Cursor.Word();
        int queued = _gm.Waits.Count;

        // Resume is the position just past the millisecond operand, so the script continues after
        // the WAIT.
        var wait = new ScriptWait
        {
            Member = (short)_talk.Member,
            Kind = 0,
            Resume = (short)Cursor.Pc,
            MsLeft = ms,
        };

        if (queued < 16) _gm.Waits.Add(wait);
        // If the wait was added and the queue is still under 16, the script yields. Otherwise the
        // last queued wait is removed and execution carries on without yielding.
        if (_gm.Waits.Count < 16) { _yield = true; return; }

        _gm.Waits.RemoveAt(_gm.Waits.Count - 1);
    }

    // CLEAR_WAITS
    private void ClearWaits()
    {
        // Also resets the journal state along with the waits.
        _talk.JournalAll = 0;
        _talk.Journal = false;
        _gm.Waits.Clear();
    }

    // ONEXPR: branch on an evaluated expression
    private void OnExpression()
    {
        int n = Cursor.Byte();
        Check(n > 32, "ONEXPR Max. Branches Exceeded");
        int selector = _expressions.Evaluate(Cursor.Byte());
        // An out-of-range selector falls through into the bytes that follow. In range, those three
        // bytes are skipped, n branch words are read, and the cursor jumps to the chosen one. For
        // example, selector 2 with n 4 jumps to the third address.
        if (selector < 0 || selector >= n) return;

        Cursor.Pc += 3;
        for (int i = 0; i < n; i++) _talk.Branch[i] = Cursor.Word();
        Cursor.Pc = _talk.Branch[selector];
    }

    // ADD
    private void AddFlag()
    {
        int flag = FlagIndex();
        int v = Value();
        // Opcode 32 adds and 33 subtracts, and the result wraps to 16 bits.
        _gm.Flags[flag] = (short)(_opcode == 32 ? _gm.Flags[flag] + v : _gm.Flags[flag] - v);
    }

    // Purge_Messages
    private void PurgeMessages()
    {
        _talk.Journal = false;
        _talk.JournalAll = 0;
        _seams.PurgeMessages();
    }

    // SET/INC/DEC_QUEST_FLAG
    private void QuestFlag()
    {
        int who = Cursor.Word();
        int quest = Cursor.Word();
        Check(quest is < 0 or >= 256, $"QFlag# {quest}");
        byte v = (byte)Value();

        // -1 means the member talked to, -2 means every local member, and 0 to 5 means that party
        // slot. Any other value is ignored once the operands have been consumed.
        who = who == -1 ? _talk.Member : who;
        if (who == -2)
        {
            foreach (int slot in _talk.Local) SetQuestFlag(_talk.Record(slot), quest, v);
        }
        else if (who is >= 0 and < 6)
        {
            SetQuestFlag(_talk.Record(who), quest, v);
        }
    }

    private void SetQuestFlag(PartyMember m, int q, byte v)
    {
        // Opcode 35 sets, 36 adds, and 37 subtracts, all wrapping in a byte, so 250 plus 10 stores
        // 4.
        m.QuestFlags[q] = _opcode switch
        {
            35 => v,
            36 => (byte)(m.QuestFlags[q] + v),
            _ => (byte)(m.QuestFlags[q] - v),
        };
    }

    // EXIT_GUILD
    private void Exit()
    {
        _seams.LeaveBuilding();
    }

    // SET_GUILD_RANK
    private void SetGuildRank()
    {
        int guild = Cursor.Word();
        // Guilds are 0 to 7; the rank is truncated to a byte.
        Check(guild is < 0 or >= 8, $"Guild# {guild}");
        byte rank = (byte)Value();
        GuildExpressions.CheckRank(guild);
        Talked.GuildRanks[guild] = rank;
    }

    // SET_OMEGA_ROLE_MARK
    private void SetRoleMark()
    {
        int role = Cursor.Word();
        // Roles 0 to 14 each hold one signed mark.
        Check(role is < 0 or >= 15, $"RoleInit# {role}");
        sbyte mark = (sbyte)Value();
        Talked.RoleMarks[role] = mark;
    }

    /// Each role's starting spells and the mana pool each one raises.
    private static (int Spell, int Global)[] StarterSpells(int role) => role switch
    {
        4 => [(53, 3)],
        5 => [(38, 2), (91, 5)],
        6 => [(20, 1)],
        7 or 9 => [(2, 0)],
        10 => [(39, 2)],
        11 => [(38, 2), (89, 5)],
        12 => [(39, 2), (89, 5)],
        13 => [(2, 0), (21, 1), (39, 2), (73, 4), (54, 3), (91, 5)],
        14 => [(2, 0), (72, 4)],
        _ => [],                                             // roles 0-3 start with none
    };

    /// A new role for the member talked to, starting again at level one.
    private void SetRole()
    {
        int role = Value();
        Check(role >= 15, $"New Role {role} OutOfRange");
        Check(role < 0, $"New Role {role}: no starter table");

        PartyMember m = Talked;
        // Before the class changes, the current level is saved under the old class code, so it can
        // be looked up later.
        m.RoleLevels[(int)m.ClassCode] = (byte)m.Level;    // the role lives in its level
        m.ClassCode = (short)role;

        int trait = _seams.RoleTrait(m);
        // A -1 from the seam means the new role grants no trait.
        if (trait != -1) _seams.GiveTrait(m, trait);

        foreach ((int spell, int global) in StarterSpells(role))
        {
            _seams.LearnSpell(m, spell);
            if (m.MaxMana[global] < StarterMana) m.MaxMana[global] = StarterMana;
        }

        // The member restarts at level one, then the seams recompute stats and drop whatever the
        // new role may not keep.
        m.Experience = 0;
        m.Level = 1;
        _seams.Relevel(m);
        _seams.DropRestricted(m, _talk.Member);
        _talk.SheetsChanged = true;
    }

    // PSXOL
    private void Journal()
    {
        int line = Cursor.Word();
        _talk.Journal = true;
        _seams.Journal(_talk.Member, _gm.Id + 160, line);  // journal 160 + id
    }

    private void JournalOff()
    {
        _talk.Journal = false;
        _talk.JournalAll = 0;
    }

    // BARE_HAND_TIMER_ON/OFF
    private void Timer0()
    {
        PartyMember m = Talked;
        // Bit 0 of CountFlags. Switching it on also zeroes the bare-hand counter.
        if (Cursor.Word() != 0) { m.CountFlags |= 0b0000_0001; m.BareCounter = 0; }
        else m.CountFlags &= unchecked((byte)~0b0000_0001);
    }

    // TOTAL_MONSTER_KILLS_ON/OFF
    private void Timer1()
    {
        PartyMember m = Talked;
        // Bit 1 of CountFlags. Switching it on also zeroes the kill count.
        if (Cursor.Word() != 0) { m.CountFlags |= 0b0000_0010; m.Kills = 0; }
        else m.CountFlags &= unchecked((byte)~0b0000_0010);
    }

    // TAKEQUANT
    private void TakeQuantity()
    {
        int type = Cursor.Word();
        int quantity = Cursor.Word();
        _seams.TakeQuantity(Talked, type, quantity);
    }

    // PSXOLALL
    private void JournalAll() => _talk.JournalAll = Cursor.Word();

    /// TAKELOCALITEM.  With a positive `quantity` one item of the type
    /// leaves the local party; otherwise every one of them does.
    private void TakeLocalItem()
    {
        int type = Cursor.Word();
        int quantity = Cursor.Word();
        bool more = true;

        // With a positive quantity, the first removal stops both loops. Otherwise each local
        // member is emptied of the type in party order.
        for (int i = 0; i < _talk.Local.Count && more; i++)
        {
            PartyMember m = _talk.Record(_talk.Local[i]);
            while (_seams.ItemSlot(m, type) >= 0 && more)
            {
                _seams.TakeItem(m, type);
                if (quantity > 0) more = false;
            }
        }
    }

    private void TakeLocalQuantity()
    {
        int type = Cursor.Word();
        int wanted = Cursor.Word();

        // Takes from members in party order until the amount is met. For example, wanting 10 from
        // members holding 4 and 9 takes 4, then 6.
        for (int i = 0; i < _talk.Local.Count && wanted > 0; i++)
        {
            PartyMember m = _talk.Record(_talk.Local[i]);
            int down = _seams.Quantity(m, type);
            int take = down > wanted ? wanted : down;
            wanted -= take;
            _seams.TakeQuantity(m, type, take);
        }
    }

    // ADD_SHOP_ITEM: unguarded twice over
    private void AddShopItem()
    {
        int shop = Cursor.Word();
        int item = Cursor.Word();
        // Both words go to the seam unchecked.
        _seams.AddShopItem(shop, item);
    }

    /// GIVEEXP: a negative member gives it to the one talked to, any other
    /// to every local member.
    private void GiveExperience()
    {
        short who = Cursor.Word();
        int ep = Value();
        // The member word is signed, so any negative value selects the member talked to.
        if (who < 0) { Gain(_talk.Member, ep); return; }

        foreach (int slot in _talk.Local) Gain(slot, ep);
    }

    private void Gain(int slot, int v)
    {
        PartyMember m = _talk.Record(slot);
        m.Experience += v;
        // The seam is told the slot and amount so it can report the gain.
        _seams.ExperienceLine(slot, v);
    }

    /// A two-byte operand discarded, then an expression's value.
    private void Nothing34()
    {
        // Value still reads its operands and may evaluate an expression; only the result is
        // dropped.
        Cursor.Pc += 2;
        Value();
    }

    // BSET, BCLR
    private void SetUniqueBit()
    {
        int bit = Cursor.Word();
        int val = Cursor.Word();
        // Both words are consumed before the range test, so an out-of-range bit leaves the stream
        // aligned and changes nothing.
        if (bit is < 0 or > 31) return;
        _talk.UniqueBits = val != 0 ? _talk.UniqueBits | (1u << bit) : _talk.UniqueBits & ~(1u << bit);
    }
}
