using System;

namespace QUAVIRA.Core.Scripts;

public sealed partial class NpcMachine
{
    /// 17: its operand is stepped over and then the step reports.
    void NotYet11()
    {
        // The operand is consumed before the fault, so the cursor stands past it when the error is
        // caught.
        Cursor.Pc += 2;
        throw new ScriptFault("COMMAND NYI: (17)");
    }

    /// 18: read nothing, step nothing.
    void NotYet12()
    {
        throw new ScriptFault("COMMAND NYI: (18)");
    }

    /// 1.
    void End() => _yield = true;
    /// 22.
    void Nothing() { }

    ///<summary>
    ///COMMAND 3/4, if/ifn: an expression, a test byte and an operand; when the
    ///test holds the following jump (Pc += 3) is stepped over.
    ///</summary>
    void If()
    {
        int lhs = _expressions.Evaluate(Cursor.Byte());
        int test = Cursor.Byte();
        int rhs = Value();
        // 0 equal, 1 unequal, 2 less, 3 greater.
        _test = test switch
        {
            0 => lhs == rhs ? 1 : 0,
            1 => lhs != rhs ? 1 : 0,
            2 => lhs < rhs ? 1 : 0,
            3 => lhs > rhs ? 1 : 0,
            _ => _test,
        };
        // Opcode 4 inverts the result, so its skip happens when the test fails.
        if (_opcode == 4) _test = _test == 0 ? 1 : 0;
        // 3 bytes is one jump: its opcode byte plus its word target.
        if (_test != 0) Cursor.Pc += 3;
    }

    /// 7.
    void Jump() => Cursor.Pc = Cursor.Word();

    /// 8.
    ///<summary>COMMAND 8, say: the text and the place to resume, then a yield.</summary>
    void Say()
    {
        int noun = Cursor.Word();
        _yield = true;
        // The resume address is the cursor just past the operand, so the script continues there
        // after the text.
        _seams.Say(noun, Cursor.Pc, 0, 0);
    }

    /// 9.
    ///<summary>
    ///COMMAND 9, reply: the count of answers, the text, and the first answer word
    ///read in place before the answer words are stepped over; then a yield.
    ///</summary>
    void Reply()
    {
        int count = Cursor.Byte();
        Dialogue.ReplyCount = count;
        Check(count > 16, "MAX_REPLY Exceeded");
        int noun = Cursor.Word();
        // Peeked without advancing; the answer words are skipped as a block below.
        int plot = (short)(Cursor.Code[Cursor.Pc] | (Cursor.Code[Cursor.Pc + 1] << 8));
        // Each answer is a word, so 3 answers skip 6 bytes.
        Cursor.Pc += 2 * count;
        _seams.Say(noun, Cursor.Pc, count, plot);
        _yield = true;
    }

    /// 10.
    ///<summary>COMMAND 10, onreply.</summary>
    void OnReply()
    {
        Check(Dialogue.Reply == -1, "ONREPLY Not Set");
        int count = Cursor.Byte();
        // The branch table must cover the chosen reply: reply 2 needs at least 3 branches.
        Check(count <= Dialogue.Reply, "Reply Exceeds Branches");
        Check(count > 32, "Max. Branches Exceeded");
        for (int i = 0; i < count; i++)
        {
            Dialogue.Branch[i] = Cursor.Word();
        }
        // All branch words are read into Branch before the jump.
        Cursor.Pc = Dialogue.Branch[Dialogue.Reply];
    }

    int FlagIndex()
    {
        int index = Cursor.Word();
        // Valid flags are 0..31.
        Check(index >= 32, $"Flag# {index} Out Of Range");
        Check(index < 0, $"Flag# {index} before the flags");
        return index;
    }

    /// 11.
    ///<summary>COMMAND 11, setflag.</summary>
    void SetFlag()
    {
        int index = FlagIndex();
        // Stored as short, so values beyond its range wrap.
        Mind.Flags[index] = (short)Value();
    }

    /// 47, 48.
    ///<summary>COMMAND 47/48, addflag/subflag.</summary>
    void AddFlag()
    {
        int index = FlagIndex();
        int delta = Value();
        // Same wrap on short as setflag.
        Mind.Flags[index] = (short)(_opcode == 47 ? Mind.Flags[index] + delta : Mind.Flags[index] - delta);
    }

    /// 12.
    void GiveItem()
    {
        _seams.GiveItem(Member, Cursor.Word());
    }

    /// 13.
    void TakeItem()
    {
        _seams.TakeItem(Member, Cursor.Word());
    }

    /// 14.
    ///<summary>
    ///COMMAND 14, givegold: the member's gold up, the NPC's purse down to no less
    ///than zero, the stock told.
    ///</summary>
    void GiveGold()
    {
        int amount = Cursor.Word();
        _seams.Gold(Member, amount);
        // The gold goes to the member in full even when the purse cannot cover it; the purse stops
        // at 0.
        Mind.Purse -= amount;
        if (Mind.Purse < 0) Mind.Purse = 0;
        _seams.TellStock(_npc.Npc, -1);
    }

    /// 15.
    ///<summary>
    ///COMMAND 15, takegold: no more than the member holds, onto the NPC's purse,
    ///the stock told.
    ///</summary>
    void TakeGold()
    {
        int amount = Cursor.Word();
        int held = Talked.Gold;
        // With 40 held and 100 asked, 40 moves.
        amount = amount >= held ? held : amount; // DO NOT ALLOW NPCs to TAKE MORE GOLD
        _seams.Gold(Member, -amount);
        Mind.Purse += amount;
        _seams.TellStock(_npc.Npc, -1);
    }

    /// 16.
    void Skip4()
    {
        Cursor.Pc += 4;
    }

    /// 19, 23.
    void Skip2()
    {
        Cursor.Pc += 2;
    }

    /// 25.
    void Skip19()
    {
        // Six operand bytes in all; only the middle word is checked, as a flag number below 32.
        Cursor.Pc += 2;
        int flag = Cursor.Word();
        Check(flag >= 32, $"Flag# {flag}");
        Cursor.Pc += 2;
    }

    ///<summary>39/40/50/69: the word at the cursor sets or clears an AI bit.</summary>
    void SetAiBit(int bit)
    {
        // Any nonzero word sets the bit; 0 clears it.
        if (Cursor.Word() != 0) Self.AiFlags |= bit;
        else Self.AiFlags &= ~bit;
    }

    /// 20.
    void Attend()
    {
        _npc.Attend(Member);
        // Clears the same bit 13 that noattack (39) sets.
        Self.AiFlags &= ~(1 << 13);
        Self.PathCost = 0;
        _acts.SetMode(_npc.Npc, 0, 0);
    }

    /// 21.
    ///<summary>COMMAND 21, bye: yields, sets the run state and resets the mode.</summary>
    void Bye()
    {
        _yield = true;
        Mind.RunState = 1;
        _acts.SetMode(_npc.Npc, 0, 0);
    }

    /// 34.
    ///<summary>COMMAND 34, leave: the run state set, one word stepped over, a yield.</summary>
    void Leave()
    {
        Mind.RunState = 2;
        Cursor.Pc += 2;
        _yield = true;
    }

    /// 24.
    ///<summary>COMMAND 24, onact: the handler address for an act type.</summary>
    void OnAct()
    {
        int act = Cursor.Byte();
        Check(act > 16, $"ONACT ACTION Out of Range ({act})");
        Mind.Handlers[act] = Cursor.Word();
    }

    ///<summary>Sets or clears one bit of a member's NPC register.</summary>
    static void SetBit(Characters.PartyMember m, int register, int bit, int on)
    {
        // Only the low five bits count, but BitOperand already keeps bit below 32.
        uint mask = 1u << (bit & 31);
        m.NpcRegisters[register] = on != 0 ? m.NpcRegisters[register] | mask : m.NpcRegisters[register] & ~mask;
    }

    int BitOperand()
    {
        int bit = Cursor.Word();
        Check(bit >= 32, $"bit {bit}");
        return bit;
    }

    /// 26.
    ///<summary>COMMAND 26, setpcreg: this NPC's register bit on the talking member.</summary>
    void SetPcRegister()
    {
        int bit = BitOperand();
        int on = Cursor.Word();
        SetBit(Talked, _npc.NpcNumber, bit, on);
        _seams.TellRegisters(_npc.NpcNumber, Member);
    }

    /// 29.
    ///<summary>
    ///COMMAND 29, setpcrOf: as setpcreg on a named member; -3 is the NPC's target
    ///when it is a party member (else the talking member), -1 the talking member.
    ///</summary>
    void SetPcRegisterOf()
    {
        int id = Cursor.Word();
        if (id == -3)
        {
            int target = Self.Target;
            // Only targets 0..5 are party members; any other target falls back to the talking
            // member.
            id = target >= 0 && target < 6 ? Self.Target : Member;
        }
        // Runs after the -3 case, so -1 and an out-of-party target both end on Member.
        id = id == -1 ? Member : id;
        int bit = BitOperand();
        int on = Cursor.Word();
        SetBit(_npc.Record(id), _npc.NpcNumber, bit, on);
        _seams.TellRegisters(_npc.NpcNumber, id);
    }

    /// 27.
    ///<summary>COMMAND 27, setworld: a world state byte by spoke and flag.</summary>
    void SetWorldState()
    {
        int spoke = Cursor.Word();
        Check(spoke >= 16, $"Spoke# {spoke}");
        int flag = Cursor.Word();
        Check(flag >= 256, $"Flag# {flag}");
        // Spoke 0..15 and flag 0..255 give an index from 0 to 4095; spoke 2, flag 5 is 517.
        Dialogue.States.All[(spoke << 8) + flag] = (byte)Cursor.Word();
    }

    /// 28.
    ///<summary>
    ///COMMAND 28, modmember, ten sub-commands: heal, raise the maximum hit points,
    ///an ability up or down, a trait given or taken, a spell learnt or forgotten,
    ///weapon skill points up while below level 12, and poison. -1 means the talking
    ///member. Each change is logged and the member told.
    ///</summary>
    void ModifyMember()
    {
        int id = Cursor.Word();
        // The member id is read before sub and arg so the operand order stays fixed.
        id = id == -1 ? Member : id;
        int sub = Cursor.Word();
        int arg = Value();
        switch (sub)
        {
            case 1: Heal(id, arg); break;
            case 2: RaiseMaxHitPoints(id, arg); break;
            case 3: case 4: StepAbility(id, arg, sub == 3); break;
            case 5:
                // Trait and spell changes are skipped, unlogged, when they would change nothing.
                if (_seams.Traits.HasTrait(id, arg)) break;
                _seams.ChangeLine(id, sub, arg);
                _seams.GiveTrait(_npc.Record(id), arg);
                _seams.TellMember(id, 1);
                break;
            case 6:
                if (!_seams.Traits.HasTrait(id, arg)) break;
                _seams.ChangeLine(id, sub, arg);
                _seams.TakeTrait(_npc.Record(id), arg);
                _seams.TellMember(id, 1);
                break;
            case 7:
                if (_seams.HasSpell(_npc.Record(id), arg)) break;
                _seams.ChangeLine(id, sub, _seams.ItemSpells.ItemSpell(arg));
                _seams.LearnSpell(_npc.Record(id), arg);
                _seams.TellMember(id, 1);
                break;
            case 8:
                if (!_seams.HasSpell(_npc.Record(id), arg)) break;
                _seams.ChangeLine(id, sub, _seams.ItemSpells.ItemSpell(arg));
                _seams.ForgetSpell(_npc.Record(id), arg);
                _seams.TellMember(id, 1);
                break;
            case 9:
                // Each application adds 100 skill points, only while the level is below 12.
                if (_seams.SkillLevel(_npc.Record(id), arg) >= 12) break;
                _seams.ChangeLine(id, sub, arg);
                _npc.Record(id).SkillPoints[arg] += 100;
                _seams.TellMember(id, 2);
                break;
            case 10:
                // Poison is applied before it is logged, unlike the other sub-commands.
                _seams.Poison(id, arg);
                _seams.ChangeLine(id, sub, arg);
                _seams.TellMember(id, 0);
                break;
        }
    }

    void Heal(int who, int v)
    {
        var creature = _npc.Creatures[who];
        if (creature.DeathState >= 3) return; // no healing the dead this way
        // A value of 0 means a full heal: max 50 and hp 20 give 30.
        if (v == 0) v = creature.MaxHitPoints - creature.HitPoints;
        _seams.ChangeLine(who, 1, v);
        creature.HitPoints = (short)(creature.HitPoints + v);
        // Dropping to 0 or below leaves 1 hit point and hands the death to Kill.
        if (creature.HitPoints <= 0)
        {
            creature.HitPoints = 1;
            _seams.Kill(who);
        }
        else if (creature.HitPoints > creature.MaxHitPoints) creature.HitPoints = creature.MaxHitPoints;
        // Creatures 0..5 are party members, whose records mirror the creature.
        if (who < 6) _npc.Record(who).HitPoints = creature.HitPoints;
        _seams.TellMember(who, 0);
    }

    void RaiseMaxHitPoints(int who, int v)
    {
        var creature = _npc.Creatures[who];
        _seams.ChangeLine(who, 2, v);
        creature.MaxHitPoints = (short)(creature.MaxHitPoints + v);
        // The maximum never falls below 1, and current hit points are pulled down to it.
        if (creature.MaxHitPoints < 1) creature.MaxHitPoints = 1;
        if (creature.HitPoints > creature.MaxHitPoints) creature.HitPoints = creature.MaxHitPoints;
        if (who < 6)
        {
            var member = _npc.Record(who);
            member.MaxHitPoints = creature.MaxHitPoints;
            member.HitPoints = creature.HitPoints;
        }
        _seams.TellMember(who, 0);
    }

    ///<summary>
    ///One step of an ability within 1..24, on the member's record and mirrored on
    ///the creature.
    ///</summary>
    void StepAbility(int who, int ability, bool up)
    {
        var member = _npc.Record(who);
        // A step at the limit is dropped, unlogged.
        if (up ? member.Abilities[ability] >= 24 : member.Abilities[ability] <= 1) return;
        _seams.ChangeLine(who, up ? 3 : 4, ability);
        member.Abilities[ability] += (short)(up ? 1 : -1);
        // Mirror returns a reference, so this writes straight into the creature.
        Mirror(_npc.Creatures[who], ability) = member.Abilities[ability];
        _seams.TellMember(who, 1);
    }

    ///<summary>
    /// Where an ability's figure lives on the creature itself: Strength, Spot, Sneak
    /// and Level directly, the rest in the other abilities.
    ///</summary>
    internal static ref short Mirror(Physics.Creature c, int ability)
    {
        switch (ability)
        {
            case 0: return ref c.Strength;
            case 1: return ref c.Spot;
            case 4: return ref c.Sneak;
            case 7: return ref c.Level;
            // Abilities 2, 3, 5, 6 fill other-ability slots 0, 1, 2, 3; ability 4 lives in Sneak,
            // so slots skip it.
            case 2: case 3: return ref c.OtherAbilities[ability - 2];
            case 5: case 6: return ref c.OtherAbilities[ability - 3];
            default: throw new ScriptFault($"ability {ability} beyond the creature's words");
        }
    }

    /// 30.
    void AddAttitude()
    {
        AddAttitude(Member, Value());
    }

    /// 31.
    void AddAttitudeOf()
    {
        int id = Cursor.Word();
        AddAttitude(id == -1 ? Member : id, Value());
    }

    void AddAttitude(int who, int v)
    {
        var member = _npc.Record(who);
        int next = member.Attitudes[_npc.NpcNumber] + v;
        // Clamped to -100..100: 90 plus 25 stores 100.
        member.Attitudes[_npc.NpcNumber] = (sbyte)(next > 100 ? 100 : next < -100 ? -100 : next);
        _seams.TellRegisters(_npc.NpcNumber, who);
    }

    /// 32.
    ///<summary>
    ///COMMAND 32, ifkey: the keyword compared with what was said, ignoring case;
    ///on a match the following jump is stepped over. At the keyword's end marker the
    ///matched key is recorded unless one is already set.
    ///</summary>
    void IfKey()
    {
        int index = Cursor.Word();
        var said = _npc.TalkString;
        if (said is null) { _npc.Answering = 0; return; } // nothing said
        var keyword = _npc.Mind.Script.Keywords[index];
        int i = 0;
        while (true)
        {
            byte k = i < keyword.Length ? keyword[i] : (byte)0;
            byte s = i < said.Length ? said[i] : (byte)0;
            // Byte 38 in the keyword ends a prefix: what was said need only begin with the part
            // before it.
            if (k == 38)
            {
                // The first matched key in the talk wins.
                if (_npc.TalkKey != -1) break;
                _npc.TalkKey = _seams.FindKey(keyword[..i]);
                break;
            }
            if (Upper(s) != Upper(k)) return;
            // Without the marker, both strings must end together, so extra said text fails the
            // match.
            if (k == 0) break;
            i++;
        }
        // Skips the following jump, as if does.
        Cursor.Pc += 3;
        _npc.Answering = 0;
    }

    static int Upper(byte c) => c is >= (byte)'a' and <= (byte)'z' ? c - ('a' - 'A') : c;

    /// 33.
    ///<summary>
    ///COMMAND 33, wait: a timed wait added to the creature's list (none past the
    ///sixteenth), the script yielding.
    ///</summary>
    void Wait()
    {
        int ms = Cursor.Word();
        _seams.DropWaits(Member);
        // With 16 waits queued, the wait is dropped and the script runs on without yielding.
        if (Mind.Waits.Count >= 16) return;
        // Resume is just past the operand, so the script continues after the wait.
        Mind.Waits.Add(new ScriptWait { Member = (short)Member, Kind = 0, Resume = (short)Cursor.Pc, MsLeft = ms });
        _yield = true;
    }

    /// 36.
    void ClearWaits() => Mind.Waits.Clear();

    ///<summary>Whether a party member is in use, alive and in the dialogue.</summary>
    bool InTalk(int m) => _npc.Creatures[m].InUse != 0 && _npc.Creatures[m].DeathState == 0 && _npc.Linked(m);

    /// 35.
    ///<summary>
    ///COMMAND 35, setpartyreg: the bit for every party member in the talk, each
    ///told.
    ///</summary>
    void SetPartyRegister()
    {
        int bit = BitOperand();
        int on = Cursor.Word();
        foreach (int m in _npc.PartyOrder)
        {
            if (!InTalk(m)) continue;
            SetBit(_npc.Record(m), _npc.NpcNumber, bit, on);
            _seams.TellRegisters(_npc.NpcNumber, m);
        }
    }

    /// 37.
    ///<summary>
    ///COMMAND 37, goto: a walk goal from a waypoint set and a map; map 0 stops the
    ///walk.
    ///</summary>
    void Goto()
    {
        int waypointSet = Cursor.Word();
        int map = Cursor.Word();
        // Map 0 only clears walk bit 14, leaving goal and path as they were.
        if (map == 0) { Self.AiFlags &= ~(1 << 14); return; }
        // An unknown point leaves the walk untouched.
        if (!_seams.NavPoint(waypointSet, map, out var goal)) return;
        Self.WalkGoal = goal;
        Self.PathCost = 0;
        Array.Clear(Self.PathState);
        Self.AiFlags |= 1 << 14;
        _seams.TellWalk(_npc.Npc);
    }

    /// 38.
    void SetMode()
    {
        _acts.SetMode(_npc.Npc, Cursor.Word(), 0);
    }

    /// 41.
    void ClearTarget()
    {
        _npc.Attend(0xFF);
        Self.Target = -1;
        Self.TargetFlag = 0;
    }

    /// 42.
    ///<summary>
    ///COMMAND 42, cast: a self spell on the caster, any other at the target; no
    ///target, no cast.
    ///</summary>
    void Cast()
    {
        int id = Cursor.Word();
        _acts.SetMode(_npc.Npc, 0, 0);
        // Spells 1009..1011 go on the caster, and need no target.
        if (id is >= FirstSelfSpell and <= LastSelfSpell)
        {
            Self.CurrentSpell = _seams.ItemSpells.ItemSpell(id);
            _seams.Cast(_npc.Npc, _npc.Npc);
            return;
        }
        if (Self.Target == -1) return;
        Self.CurrentSpell = _seams.ItemSpells.ItemSpell(id);
        _seams.Cast(_npc.Npc, Self.Target);
        // Set only for a cast at a target.
        Self.TargetFlag = 1;
    }

    /// 43.
    void Fight()
    {
        _acts.SetMode(_npc.Npc, 0, 0);
        if (Self.Target == -1) return;
        _seams.Fight(_npc.Npc, Self.Target);
        Self.TargetFlag = 1;
    }

    /// 44.
    ///<summary>COMMAND 44, findTarget.</summary>
    void FindTarget()
    {
        int who = Cursor.Word();
        int range = Cursor.Word();
        if (who == -2) { _acts.FindMavinTarget(); return; }
        // Range is in units of 1024: a range of 3 searches 3072.
        _acts.FindTarget(who, range * 1024f);
    }

    /// 45.
    ///<summary>COMMAND 45, onexpr: a branch chosen by an expression's value.</summary>
    void OnExpression()
    {
        int count = Cursor.Byte();
        Check(count > 32, "ONEXPR Max. Branches Exceeded");
        int result = _expressions.Evaluate(Cursor.Byte());
        // A result outside 0..count-1 runs on into the 3-byte jump that follows the expression.
        if (result < 0 || result >= count) return;
        // Steps over that jump to reach the branch words.
        Cursor.Pc += 3;
        for (int i = 0; i < count; i++)
        {
            Dialogue.Branch[i] = Cursor.Word();
        }
        Cursor.Pc = Dialogue.Branch[result];
    }

    /// 49.
    ///<summary>
    ///COMMAND 49, givenpcitem: every stock listing of the item cleared and given to
    ///the talking member.
    ///</summary>
    void GiveNpcItem()
    {
        int code = Cursor.Word();
        for (int i = 0; i < Self.NpcStock.Length; i++)
        {
            short listed = Self.NpcStock[i];
            // Stock entries may be negated; they match by absolute value. Each match gives one
            // item.
            if ((listed < 0 ? -listed : listed) != code) continue;
            Self.NpcStock[i] = 0;
            Self.NpcPrices[i] = 0;
            _seams.GiveItem(Member, code);
            _seams.TellStock(_npc.Npc, i);
        }
    }

    /// 51.
    void KillMessages() => _seams.KillMessages(_npc.Npc, -1);

    /// 52.
    void Suicide() => _seams.Suicide(_npc.Npc);

    /// 53.
    void SetNpcRegister()
    {
        int npc = Cursor.Word();
        npc = npc == -2 ? _npc.NpcNumber : npc;
        int bit = BitOperand();
        int on = Cursor.Word();
        // Operands are always read first, so an ignored NPC number keeps the cursor aligned.
        if (npc < 0 || npc >= 192) return;
        SetBit(Talked, npc, bit, on);
        _seams.TellRegisters(npc, Member);
    }

    ///<summary>
    ///COMMAND 54, setpartynpcreg: a named NPC's register bit for every party member
    ///in the talk.
    ///</summary>
    void SetPartyNpcRegister()
    {
        int npc = Cursor.Word();
        npc = npc == -2 ? _npc.NpcNumber : npc;
        int bit = BitOperand();
        int on = Cursor.Word();
        if (npc < 0 || npc >= 192) return;
        foreach (int m in _npc.PartyOrder)
        {
            if (!InTalk(m)) continue;
            SetBit(_npc.Record(m), npc, bit, on);
            _seams.TellRegisters(npc, m);
        }
    }

    /// 55, 56, 57.
    ///<summary>COMMAND 55/56/57, setquestflag/addquestflag/subquestflag.</summary>
    void QuestFlag()
    {
        int id = Cursor.Word();
        // Any negative id means the talking member.
        id = id < 0 ? Member : id;
        int flag = Cursor.Word();
        Check(flag >= 256, $"QFlag# {flag}");
        // Byte arithmetic wraps: 250 plus 10 stores 4.
        byte value = (byte)Value();
        // Ignored past the party, after all operands are read.
        if (id >= 6) return;
        var member = _npc.Record(id);
        member.QuestFlags[flag] = _opcode switch
        {
            55 => value,
            56 => (byte)(member.QuestFlags[flag] + value),
            _ => (byte)(member.QuestFlags[flag] - value),
        };
        if (_npc.MultiPlayer && _npc.Controller) _seams.TellQuestFlag(id, flag);
    }

    /// 58.
    void SetTrade()
    {
        Mind.Trade = (byte)Cursor.Word();
    }

    /// 59.
    ///<summary>COMMAND 59, trade: opens the trade when the NPC trades.</summary>
    void Trade()
    {
        if (Mind.Trade != 0) _seams.OpenTrade(Member, _npc.Npc);
    }

    /// 60.
    ///<summary>
    ///COMMAND 60, setsell: the item cleared from the sell list, and when on, put in
    ///the first empty slot.
    ///</summary>
    void SetSell()
    {
        int code = Cursor.Word();
        int on = Cursor.Word();
        var list = Mind.SellList;
        for (int i = 0; i < list.Length; i++)
        {
            // Every copy is removed first, so the list holds the item at most once.
            if (list[i] == code) list[i] = 0;
        }
        if (on == 0) return;
        int slot = Array.IndexOf(list, (short)0);
        // With no empty slot, turning the item on does nothing.
        if (slot >= 0) list[slot] = (short)code;
    }

    /// 61, 62.
    void SetGreetRange() => Self.NpcGreetRange = Cursor.Word();
    void SetByeRange() => Self.NpcByeRange = Cursor.Word();

    ///<summary>
    ///COMMAND 63, addleaving: the talking member added to the leaving list when a
    ///linked party member shares its group.
    ///</summary>
    void AddLeaving()
    {
        // A member is listed once at most.
        if (Mind.Leaving.Contains((byte)Member)) return;
        byte group = Talked.Group;
        foreach (int m in _npc.PartyOrder)
        {
            if (_npc.Record(m).Group != group || !_npc.Linked(m)) continue;
            Mind.Leaving.Add((byte)Member);
            return;
        }
    }

    /// 64.
    void SetGroupRegister()
    {
        int bit = BitOperand();
        int on = Cursor.Word();
        byte group = Talked.Group;
        foreach (int m in _npc.PartyOrder)
        {
            // Unlike setpartyreg, the group members here need not be linked or alive.
            if (_npc.Creatures[m].InUse == 0) continue;
            if (_npc.Record(m).Group != group) continue;
            SetBit(_npc.Record(m), _npc.NpcNumber, bit, on);
            _seams.TellRegisters(_npc.NpcNumber, m);
        }
    }

    /// 65.
    ///<summary>COMMAND 65, setpartyregifq: only those whose quest flag holds the given value.</summary>
    void SetPartyRegisterIfQuest()
    {
        int bit = BitOperand();
        int on = Cursor.Word();
        int flag = Cursor.Word();
        int want = Cursor.Word();
        foreach (int m in _npc.PartyOrder)
        {
            if (_npc.Creatures[m].InUse == 0 || !_npc.Linked(m) || _npc.Record(m).QuestFlags[flag] != want) continue;
            SetBit(_npc.Record(m), _npc.NpcNumber, bit, on);
            _seams.TellRegisters(_npc.NpcNumber, m);
        }
    }

    /// 66.
    ///<summary>
    ///COMMAND 66, takepartyitem: the item taken from linked party members while they
    ///hold it; with the second word above zero only one is taken.
    ///</summary>
    void TakePartyItem()
    {
        int item = Cursor.Word();
        int noQuantity = Cursor.Word();
        bool one = true;
        // Stops at the first item when the second word is above zero; otherwise takes every copy
        // from every linked member.
        for (int k = 0; k < _npc.PartyOrder.Count && one; k++)
        {
            int m = _npc.PartyOrder[k];
            if (_npc.Creatures[m].InUse == 0) continue;
            if (!_npc.Linked(m)) continue;
            // ItemSlot below 0 means the member holds none.
            while (_seams.ItemSlot(_npc.Record(m), item) >= 0 && one)
            {
                _seams.TakeItem(m, item);
                if (noQuantity > 0) one = false;
            }
        }
    }

    /// 67.
    ///<summary>
    ///COMMAND 67, giveexp: a negative word the talking member alone, zero every
    ///living party member, otherwise those of the talking member's player.
    ///</summary>
    void GiveExperience()
    {
        bool Alive(int m) => _npc.Creatures[m].InUse != 0 && _npc.Creatures[m].DeathState == 0;
        int who = Cursor.Word();
        int exp = Value();
        // Experience is only owed here; it is not applied at this point.
        if (who < 0) { if (Alive(Member)) _npc.ExperienceOwed[Member] += exp; return; }
        foreach (int m in _npc.PartyOrder)
        {
            if (!Alive(m)) continue;
            if (who != 0 && _npc.Record(m).Player != Talked.Player) continue;
            _npc.ExperienceOwed[m] += exp;
        }
    }

    /// 68.
    void Skip44()
    {
        Cursor.Pc += 2;
        // The operand's length depends on its tag, so it is read rather than stepped over.
        Value();
    }

    /// 70.
    ///<summary>
    ///COMMAND 70, takepartygold: gold taken from the party members in use that are
    ///linked or of the talking member's group, onto the NPC's purse, the stock told.
    ///</summary>
    void TakePartyGold()
    {
        int amount = Cursor.Word();
        bool spare = amount == 0; // no amount: every member's whole purse
        // AllGold only keeps the loop condition true; in whole-purse mode left never falls.
        int left = spare ? AllGold : amount;
        byte group = Talked.Group;
        for (int k = 0; k < _npc.PartyOrder.Count && left > 0; k++)
        {
            int m = _npc.PartyOrder[k];
            var member = _npc.Record(m);
            if (_npc.Creatures[m].InUse != 0 && (_npc.Linked(m) || member.Group == group))
            {
                // the whole purse, or the lesser of the purse and what remains
                int take = spare || member.Gold < left ? member.Gold : left;
                if (!spare) left -= take;
                if (take > 0)
                {
                    _seams.Gold(m, -take);
                    Mind.Purse += take;
                }
            }
        }
        _seams.TellStock(_npc.Npc, -1);
    }

    /// 71.
    ///<summary>COMMAND 71, setmindbit: one of this NPC's 32 mind bits.</summary>
    void SetMindBit()
    {
        int bit = Cursor.Word();
        int on = Cursor.Word();
        // Checked after both words are read, so the cursor stays aligned.
        if (bit is < 0 or > 31) return;
        var bits = _npc.MindBits;
        // Done in int so the shift by 31 is a plain bit pattern.
        bits[_npc.NpcNumber] = (uint)(on != 0 ? (int)bits[_npc.NpcNumber] | 1 << bit : (int)bits[_npc.NpcNumber] & ~(1 << bit));
    }
}
