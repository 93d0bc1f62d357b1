using System;

namespace QUAVIRA.Core.Scripts;

/// The table machine.
///<summary>
///Runs the NPC script byte code: each opcode is a method that reads its operands
///from the cursor itself, and every change to the world leaves the machine as a
///call on the script seams. The spine is here, the opcodes beside it.
///</summary>
public sealed partial class NpcMachine
{
    /// <summary>
    /// The same opcode value indexes the machine's ops table.
    /// </summary>
    private readonly NpcTalk _npc;
    readonly NpcExpressions _expressions;
    readonly NpcActs _acts;
    readonly INpcScriptSeams _seams;
    readonly Action[] _ops;

    /// <summary>
    /// Set by End, Say, Reply, Bye, Leave and Wait; Run loops until one of them sets it.
    /// </summary>
    bool _yield;
    /// the opcode being run
    int _opcode;
    /// <summary>
    /// Result of the last if, kept between calls.
    /// </summary>
    int _test;

    const int LeftAct = 1;
    const int ItemUsedAct = 2;
    const int ItemGivenAct = 4;
    const int GoldGivenAct = 7;
    const int ReplyAct = 8;
    const int TalkAct = 9;
    const int ResumeAct = 10;
    const int AllGoneAct = 11;
    const int ActStopTime = 60000;
    const int StaleAnimation = 0;
    const int FirstSelfSpell = 1009;
    const int LastSelfSpell = 1011;
    const int AllGold = 10000000;

    public NpcMachine(NpcTalk npc, NpcActs acts, GameRandom random, INpcScriptSeams seams)
    {
        _npc = npc; _acts = acts; _seams = seams;
        _expressions = new NpcExpressions(npc, random, seams);
        // the unused slots fault with a command error
        Action nyi = Bad;
        // The slot position is the opcode byte, so reordering or removing an entry remaps every
        // later opcode. Shared handlers (3/4, 47/48, 55–57) tell their opcodes apart by _opcode.
        _ops = [
            /*  0 null    */ nyi,
            /*  1 end     */ End,
            /*  2 null    */ nyi,
            /*  3 if      */ If,
            /*  4 ifn     */ If,
            /*  5 null    */ nyi,
            /*  6 null    */ nyi,
            /*  7 jump    */ Jump,
            /*  8 say     */ Say,
            /*  9 reply   */ Reply,
            /* 10 onreply */ OnReply,
            /* 11 setflag */ SetFlag,
            /* 12 giveitem*/ GiveItem,
            /* 13 takeitem*/ TakeItem,
            /* 14 givegold*/ GiveGold,
            /* 15 takegold*/ TakeGold,
            /* 16 setskill*/ Skip4,
            /* 17 nyi     */ NotYet11,
            /* 18 nyi     */ NotYet12,
            /* 19 skip    */ Skip2,
            /* 20 attend  */ Attend,
            /* 21 bye     */ Bye,
            /* 22 nothing */ Nothing,
            /* 23 skip    */ Skip2,
            /* 24 onact   */ OnAct,
            /* 25 stop    */ Skip19,
            /* 26 setpcreg*/ SetPcRegister,
            /* 27 setworld*/ SetWorldState,
            /* 28 modmember*/ ModifyMember,
            /* 29 setpcrOf*/ SetPcRegisterOf,
            /* 30 addatt  */ AddAttitude,
            /* 31 addattOf*/ AddAttitudeOf,
            /* 32 ifkey   */ IfKey,
            /* 33 wait    */ Wait,
            /* 34 leave   */ Leave,
            /* 35 setpartyreg*/ SetPartyRegister,
            /* 36 clearwaits*/ ClearWaits,
            /* 37 goto    */ Goto,
            /* 38 setmode */ SetMode,
            /* 39 noattack*/ () => SetAiBit(0x2000),
            /* 40 arrows  */ () => SetAiBit(0x40000),
            /* 41 cleartr */ ClearTarget,
            /* 42 cast    */ Cast,
            /* 43 fight   */ Fight,
            /* 44 findTarget*/ FindTarget,
            /* 45 onexpr  */ OnExpression,
            /* 46 null    */ nyi,
            /* 47 addflag */ AddFlag,
            /* 48 subflag */ AddFlag,
            /* 49 givenpcitem*/ GiveNpcItem,
            /* 50 split   */ () => SetAiBit(0x80000),
            /* 51 killmissiles*/ KillMessages,
            /* 52 suicide */ Suicide,
            /* 53 setnpcreg*/ SetNpcRegister,
            /* 54 setpartynpcreg*/ SetPartyNpcRegister,
            /* 55 setquestflag*/ QuestFlag,
            /* 56 addquestflag*/ QuestFlag,
            /* 57 subquestflag*/ QuestFlag,
            /* 58 settrade*/ SetTrade,
            /* 59 trade   */ Trade,
            /* 60 setsell */ SetSell,
            /* 61 setgreetrange*/ SetGreetRange,
            /* 62 setbyerange*/ SetByeRange,
            /* 63 addleaving*/ AddLeaving,
            /* 64 setgroupreg*/ SetGroupRegister,
            /* 65 setpartyregifq*/ SetPartyRegisterIfQuest,
            /* 66 takepartyitem*/ TakePartyItem,
            /* 67 giveexp */ GiveExperience,
            /* 68 settextcol*/ Skip44,
            /* 69 setnogive*/ () => SetAiBit(4),
            /* 70 takepartygold*/ TakePartyGold,
            /* 71 setmindbit*/ SetMindBit,
        ];
    }

    DialogueTalk Dialogue { get { return _npc.Dialogue; } }
    ScriptCursor Cursor { get { return Dialogue.Cursor; } }
    Physics.Creature Self { get { return _npc.Self; } }
    NpcMind Mind { get { return _npc.Mind; } }
    int Member { get { return Dialogue.Member; } }
    Characters.PartyMember Talked { get { return _npc.Record(Member); } }

    /// Run the ops from the current location, until the script waits or ends.
    ///<summary>
    ///The opcode at the cursor, the operands after it, until an opcode sets the
    ///yield.
    ///</summary>
    public void Run()
    {
        _yield = false;
        while (!_yield)
        {
            // Stored before dispatch, because shared handlers and Bad read it.
            _opcode = Cursor.Byte();
            // Bad always throws, so the index below never runs past the table.
            if (_opcode >= _ops.Length) Bad();
            _ops[_opcode]();
        }
        // Reached only when an opcode yields. A fault thrown out of an opcode leaves the mark as
        // it was.
        Mind.YieldMark = 0;
    }

    /// What the talk does every frame.
    ///<summary>
    ///A creature not in use, without a mind, or in a death state other than 0 or 2
    ///has its acts dropped; otherwise its acts run. The wait list is stepped either way.
    ///</summary>
    public void Frame(int frameMs)
    {
        var self = Self;
        // Only death states 0 and 2 keep their queued acts running.
        bool machine = self.InUse == 0 || self.Mind is null
            || self.DeathState is not (0 or 2);
        if (machine)
        {
            // Talk references are cleared before the count drops, so no dropped entry keeps one.
            for (int i = 0; i < self.NpcActionCount; i++)
            {
                var act = self.NpcActions[i];
                act = act with { Talk = null };
                self.NpcActions[i] = act;
            }
            self.NpcActionCount = 0;
        }
        else
        {
            RunActs(self);
        }
        RunWait(frameMs);
    }

    void RunActs(Physics.Creature self)
    {
        for (int i = 0; i < self.NpcActionCount;)
        {
            var act = self.NpcActions[i];
            // Each act starts with a fresh stop time and no said text, speaking for the member who
            // queued it.
            _npc.StopTime = ActStopTime;
            _npc.TalkString = null;
            Dialogue.Member = act.By;
            if (act.Act is ItemUsedAct or ItemGivenAct) Dialogue.ActItem = act.Argument;
            else if (act.Act == GoldGivenAct) Dialogue.ActGold = act.Argument;
            // False keeps the act and steps on. True removes it and leaves i in place, because the
            // next act slides into slot i.
            if (!RunAct(act, i)) { i++; continue; }
            // the act is done: the talk goes with it, and the list closes over the hole
            if (act.Act == 9)
            {
                var doomed = self.NpcActions[i];
                doomed = doomed with { Talk = null };
                self.NpcActions[i] = doomed;
            }
            // Closes the gap so live entries stay packed at the front in queue order.
            for (int j = i; j < self.NpcActionCount - 1; j++)
            {
                self.NpcActions[j] = self.NpcActions[j + 1];
            }
            self.NpcActionCount--;
        }
    }

    /// One act through its handler.
    ///<summary>
    ///true when the act goes from the list.
    ///</summary>
    bool RunAct(Physics.NpcAction act, int index)
    {
        switch (act.Act)
        {
            // Act types 0, 2, 3, 4 and 7 run their handler only after the member is linked.
            case 0:
            case ItemUsedAct:
            case 3: case ItemGivenAct:
            case GoldGivenAct:
                RunLinked(act.Act);
                return true;
            case 1:
                // Waits are purged first so nothing resumes for a member who has left.
                _seams.PurgeWaits(_npc.Npc, Member);
                if (Mind.Handlers[1] != -1) RunAt(Mind.Handlers[1]);
                else _seams.Adios(_npc.Npc, Member);
                return true;
            case ReplyAct:
                // Pc and Reply are set before Run so an onreply in the resumed script branches on
                // this answer.
                _seams.ReplyChosen(Member, act.Argument + act.Extra);
                Cursor.Pc = act.Resume;
                Dialogue.Reply = act.Argument;
                Run();
                return true;
            case TalkAct:
                // While a reply is still pending, the talk act is dropped without being heard.
                if (_seams.ReplyPending(Member)) return true;
                if ((Self.AiFlags & (1 << 18)) != 0)
                {
                    // With AI bit 18 set, the seam decides whether the act goes; false keeps it
                    // for a later frame.
                    return _seams.PriorTalk(_npc.Npc, Member, index);
                }
                _seams.Talk(index);
                return true;
            case ResumeAct:
                RunAt(act.Resume);
                return true;
            default:
                // Handlers holds types 0..16, the same bound onact enforces. Types 5, 6 and 11..16
                // land here.
                if (act.Act >= 17 || act.Act < 0)
                {
                    throw new ScriptFault($"act type {act.Act} past the handlers");
                }
                if (Mind.Handlers[act.Act] != -1) RunAt(Mind.Handlers[act.Act]);
                return true;
        }
    }

    void RunLinked(int type)
    {
        short h = Mind.Handlers[type];
        if (h == -1) return;
        // The member is linked before the handler runs, so the script sees it in the talk.
        if (!_npc.Linked(Member)) _seams.Link(Member);
        RunAt(h);
    }

    void RunAt(int pc)
    {
        Cursor.Pc = pc;
        Run();
    }

    /// The creature's wait list, one entry a step.
    ///<summary>
    ///A timed wait counts down by the frame and resumes when it runs out; a wait of
    ///kind 1 resumes at once, running only while the member is linked.
    ///</summary>
    void RunWait(int frameMs)
    {
        // Only the first wait is looked at each frame; later ones queue behind it.
        if (Self.Mind is not { Waits.Count: > 0 } mind) return;
        var w = mind.Waits[0];
        Dialogue.Member = w.Member;
        _npc.TalkString = null;
        if (w.Kind == 0)
        {
            // With MsLeft 20, a 16 ms frame keeps waiting, while a 33 ms frame resumes.
            if (frameMs < w.MsLeft) { w.MsLeft -= frameMs; return; }
            // Removed before resuming, so a wait the resumed script adds is not the one removed.
            mind.Waits.RemoveAt(0);
            RunAt(w.Resume);
        }
        else if (w.Kind == 1)
        {
            Cursor.Pc = w.Resume;
            // A kind 1 wait is removed even when the member is no longer linked; it is then simply
            // not run.
            mind.Waits.RemoveAt(0);
            if (_npc.Linked(Member)) Run();
        }
    }

    ///<summary>Faults the script when the condition holds.</summary>
    static void Check(bool bad, string what)
    {
        if (bad) throw new ScriptFault(what);
    }

    ///<summary>An operand: tag 0 a word, 1 an expression.</summary>
    int Value()
    {
        switch (Cursor.Byte())
        {
            case 0: return Cursor.Word();
            // The byte after the tag selects the expression.
            case 1: return _expressions.Evaluate(Cursor.Byte());
            // Any other tag consumes only the tag byte and gives 0.
            default: return 0;
        }
    }

    void Bad()
    {
        throw new ScriptFault($"COMMAND ERROR: ({_opcode})");
    }
}
