using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Events;

/// <summary>
/// The event instructions that change the level: the ones that put things somewhere, hurt and
/// heal a member, raise monsters, move scenery, and enter a town or end the game. Codes without
/// an entry in the table are not handled here.
/// </summary>
public sealed class EventInstructions
{
    // An item's up-offset when it is put down.
    private const float ItemLift = 256f;
    // How much room an item put down asks for around it.
    private const int ScatterRadius = 64;
    // An item is set down flat on whatever is under it.
    private const int FlatDrop = 3;
    // It is set down as it lies.
    private const int PlacedDrop = 1;
    // Where it is put, it stays.
    private const byte FixedObject = 32;
    // A blessing's sound, and a member's cure's.
    private const int BlessingSound = 61;
    private const int HealSound = 10;
    // The value that asks for a gift chosen by the member's class.
    private const int UnknownClassValue = 100;
    // The first of the two traits a blessing picks between.
    private const int TraitA = 1;
    // Its second one.
    private const int TraitB = 11;
    // Which ability "gives ability" raises.
    private const int BlessedAbility = 5;
    // A blessing's kinds.
    private const int Heals = 0;
    private const int RaisesHitPoints = 1;
    private const int RaisesAbility = 2;
    private const int GivesTrait = 3;
    // The sound a hurt member makes.
    private const int DamageSound = 4;
    // A hurt unit's element: none.
    private const int DamageKind = -1;
    // The unit a poisoning works through.
    private const int PoisonUnit = 30;
    // The prop that sounds when it is animated.
    private const int ChimeProp = 47;
    // The volume kind a prop's sound is played under.
    private const int PropSoundKind = 10;
    // How far out from the prop the chime's note is placed.
    private const float ChimeReach = 24576f;
    // A prop hides at most four groups of faces.
    private const int MostPolygonGroups = 4;
    // The first creature record after the party's six.
    private const int FirstCreature = 6;
    private const int NotCounted = 2;
    // The number of towns.
    private const int Towns = 3;
    // The town the game ends in.
    private const int EndingTown = 2;

    // The resistances a heal cures.
    private static ReadOnlySpan<int> Cures => [7, 1, 3, 6, 5, 4, 8, 9, 2];

    // The classes a blessing gives an ability rather than a trait.
    private static ReadOnlySpan<bool> AbilityClasses => [false, true, true, true, false, true,
        false, false, false, false, false, true, false, false, false];

    private readonly EventWorld _w;
    private readonly EventDeedState _state;
    private readonly Party _party;
    private readonly LevelObjects _objects;
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly GameRandom _random;
    private readonly Hazards _hazards;
    internal readonly EventMoves _moves;
    internal readonly EventEffects _effects;
    private readonly IEventDeedSeams _seams;
    private readonly Action<Step>[] _table = new Action<Step>[87];

    public Hazards Hazards => _hazards;

    public EventInstructions(EventWorld world, EventDeedState state, Party party, LevelObjects objects,
        IReadOnlyList<ItemKind> kinds, GameRandom random, IEventDeedSeams seams, IBspTranslationSeams creatureMoves)
    {
        _w = world;
        _state = state;
        _party = party;
        _objects = objects;
        _kinds = kinds;
        _random = random;
        _seams = seams;
        _hazards = new Hazards(world, state, party, random, seams);
        _moves = new EventMoves(world, seams, creatureMoves);
        _effects = new EventEffects(world, state, seams);

        _table[18] = CreateItem;
        _table[23] = Blessing;
        _table[25] = SetWeather;
        _table[27] = GenerateMonsters;
        _table[28] = TextMessage;
        _table[30] = IfHasItem;
        _table[38] = EffectAtObject;
        _table[39] = MagicPool;
        _table[40] = MagicFire;
        _table[41] = TwiddleProp;
        _table[42] = LoadSegment;
        _table[44] = IfUsingItem;
        _table[45] = DamageMember;
        _table[46] = ShowText;
        _table[48] = UsedItemGone;
        _table[49] = UsedItemCharge;
        _table[50] = IfSlotFree;
        _table[51] = IfSlotHolds;
        _table[52] = PutInSlot;
        _table[53] = ClearSlot;
        _table[54] = EffectFromPlace;
        _table[57] = (s) => MoveToNav(s, terrainToo: true, turn: true);
        _table[58] = Combination;
        _table[59] = Teleport;
        _table[60] = IfObjectInBound;
        _table[61] = RotateToNav;
        _table[62] = SwitchFromState;
        _table[63] = StateFromSwitch;
        _table[64] = AnimateObject;
        _table[65] = SwapObjects;
        _table[66] = EffectAtMember;
        _table[67] = IfSwitchOn;
        _table[68] = PlaySound;
        _table[69] = (s) => MoveToNav(s, terrainToo: false, turn: false);
        _table[70] = HidePolygons;
        _table[71] = ChangeItems;
        _table[72] = PutInSlotLifted;
        _table[73] = TeleportObject;
        _table[74] = Ladder;
        _table[75] = EffectFromPlace;
        _table[76] = SpawnMonster;
        _table[77] = SetNavFlag;
        _table[78] = EffectBetween;
        _table[79] = EnterTown;
        _table[80] = ItemToItem;
        _table[81] = IfEquipped;
        _table[82] = MoveProp;
        _table[83] = SetQuestFlagIf;
        _table[84] = EndGame;
        _table[85] = IfMonsterAlive;
        _table[86] = PropWalk;
    }

    public bool Handles(int op)
    {
        // The table has 87 entries, so ops 0..86. Any other op is never handled.
        return op is >= 0 and <= 86 && _table[op] != null;
    }

    /// <summary>
    /// Does one instruction and says where the next one starts.
    /// </summary>
    public int Run(EventMachine machine, int op, int pc, int who, int[] data)
    {
        var s = new Step(_w.Code, machine, op, who, data) { Pc = pc };
        // An op with no entry, inside 0..86, throws here. Handles answers the same question
        // without throwing.
        var run = _table[op] ?? throw new InvalidOperationException($"DEEP6: EVENT CMD ERROR ({op})");
        run(s);
        return s.Pc;
    }

    /// <summary>
    /// Everything one instruction needs: the code it is reading, the machine that raised it,
    /// which instruction it is and for whom, its operands, and the position of the next of them.
    /// </summary>
    private sealed class Step(EventCode code, EventMachine machine, int op, int who, int[] data)
    {
        private readonly EventCode _code = code;
        /// <summary>The machine that raised the instruction.</summary>
        public EventMachine Machine => machine;
        public int Op => op;
        public int Who => who;
        /// <summary>Where reading continues once the instruction is done.</summary>
        public int Pc;

        /// <summary>
        /// Each operand takes two bytes in the code and holds a signed index into data, not the
        /// value itself, so every read moves Pc on by 2.
        /// </summary>
        public int Next()
        {
            var at = _code.Signed(Pc);
            Pc += 2;
            return data[at];
        }

        public Vec3 NextPlace()
        {
            float x = Next(), y = Next(), z = Next();
            return new Vec3(x, y, z);
        }

        public void JumpIf(bool yes)
        {
            // A conditional instruction ends in a four-byte jump target. When the test fails,
            // those four bytes are skipped and reading goes on after them.
            Pc = yes ? _code.Long(Pc) : Pc + 4;
        }
    }

    //== Who carries what =======================================================

    private PartyMember Member(int who)
    {
        return _party[who] ?? throw new InvalidOperationException($"no party record in slot {who}");
    }

    /// <summary>A party slot, as against a monster or no one.</summary>
    private static bool InParty(int who)
    {
        // Records 0..5 are the party. Monsters start at FirstCreature (6).
        return who is >= 0 and < 6;
    }

    /// <summary>
    /// A party slot, or record 6, the one just past the party, which is a fault.
    /// </summary>
    private static bool InPartyOrJustPast(int who)
    {
        // Above 6 is simply "not a member" and the test fails. Exactly 6 throws.
        if (who < 0 || who > 6) return false;
        if (who >= 6) throw new InvalidOperationException("an event for member 6: the record after the party's last");
        return true;
    }

    private int Slot(int objectId) => _w.Ids.Slot(objectId);

    private WorldObject? Object(int slot)
    {
        return _w.Objects.TerrainObjects.GetValueOrDefault(slot);
    }

    private WorldObject ObjectOrFault(int slot)
    {
        return Object(slot) ?? throw new InvalidOperationException($"an event reads object {slot}, which does not exist");
    }

    /// <summary>Where this marker's one slot keeps what it caught.</summary>
    private ref int Occupied(int n)
    {
        // Each spoke owns sixteen entries. For example, spoke 2 with n 3 is entry 35.
        return ref _state.Occupied[_w.States.Spoke * 16 + n];
    }

    /// <summary>
    /// Moves a point into a slice of the level: -1 is "none is given" and keeps the point as the
    /// script wrote it; a slice that is not loaded is a fault.
    /// </summary>
    private Vec3 InBsp(Vec3 at, int bsp, string fault)
    {
        if (bsp == -1) return at;
        if (!_w.Seams.BspLoaded(bsp)) throw new InvalidOperationException(fault);
        // The slice's origin is added, so script points are relative to the slice.
        return VectorMath.Sum(at, _seams.BspOrigin(bsp));
    }

    /// <summary>
    /// The slot of the item of this kind the member is using, or -1 when the member is not
    /// using one.
    /// </summary>
    private int UsedSlot(int who, int kind)
    {
        // ReadyData holds the item slot only while the ready mode is UsingItem. -1 there means no
        // slot.
        if (_state.ReadyMode[who] != Screens.ModeBalls.UseMode) return -1;
        int slot = _state.ReadyData[who];
        if (slot == -1 || Member(who).Items[slot].Id != kind) return -1;
        return slot;
    }

    //== Things put down and taken away =========================================

    private void CreateItem(Step s)
    {
        int kind = s.Next();
        var where = s.NextPlace();
        where = InBsp(where, s.Next(), "DEEP6: SETOBJECT BSP IS NULL");
        // CreateItem keeps no marker slot, so repeating it puts down another item each time.
        _seams.PutItem(kind, where, ItemLift, ScatterRadius, FlatDrop);
    }

    private void IfSlotFree(Step s)
    {
        // Taken by ref, so a stale slot is also cleared in the state, not just treated as free for
        // this test.
        ref int slot = ref Occupied(s.Next());
        // What the marker caught is gone: the slot counts as free.
        if (slot != 0 && Object(slot) == null) slot = 0;
        s.JumpIf(slot == 0);
    }

    private void IfSlotHolds(Step s)
    {
        int slot = Occupied(s.Next());
        int kind = s.Next();
        // kind -1 accepts any object still in the slot.
        s.JumpIf(slot != 0 && Object(slot) != null && (kind == -1 || kind == _objects.Data[slot]));
    }

    private void ClearSlot(Step s)
    {
        ref int occupied = ref Occupied(s.Next());
        if (occupied == 0) return;
        // Taken out only while it is still there; the slot is let go either way.
        if (Object(occupied) != null) _seams.RemoveObject(occupied);
        occupied = 0;
    }

    /// <summary>
    /// Puts an item where the marker is and remembers it, unless the marker already holds one.
    /// </summary>
    private void PutInSlot(Step s)
    {
        int kind = s.Next();
        var where = s.NextPlace();
        where = InBsp(where, s.Next(), "DEEP6: SETOBJECT BSP IS NULL");
        ref int occupied = ref Occupied(s.Next());
        int turn = s.Next();
        int isFixed = s.Next();
        // Every operand is read before this early return, so Pc ends past the whole instruction
        // even when the marker already holds something. The same holds for every early return in
        // this class.
        if (occupied != 0) return;
        // No scatter radius here, unlike CreateItem, so the item asks for no room around the
        // marker.
        occupied = _seams.PutItem(kind, where, ItemLift, 0, FlatDrop);
        var put = Object(occupied);
        if (put != null) Settle(occupied, put, turn, isFixed);
    }

    /// <summary>
    /// As <see cref="PutInSlot"/>, except the item is set as it lies and raised by the given
    /// height.
    /// </summary>
    private void PutInSlotLifted(Step s)
    {
        int kind = s.Next();
        var where = s.NextPlace();
        where = InBsp(where, s.Next(), "DEEP6: SETOBJECT BSP IS NULL");
        ref int occupied = ref Occupied(s.Next());
        int turn = s.Next();
        int isFixed = s.Next();
        int heightOfItem = s.Next();
        if (occupied != 0) return;
        // The item is placed as it lies and then lifted. Its terrain registration and collision
        // base are redone after the position change so they match the new height.
        occupied = _seams.PutItem(kind, where, ItemLift, 0, PlacedDrop);
        var put = Object(occupied);
        if (put == null) return;
        // The sum is done in double and then narrowed to float.
        put.Position = put.Position with { Y = (float)((double)heightOfItem + put.Position.Y) };
        _seams.RegisterOnTerrain(occupied);
        _seams.PlaceCollisionBase(occupied);
        Settle(occupied, put, turn, isFixed);
    }

    private void Settle(int slot, WorldObject o, int turn, int isFixed)
    {
        // Heading is set before the matrix is rebuilt, so the matrix reflects the turn.
        o.Heading = turn;
        _seams.UpdateMatrix(slot);
        if (isFixed != 0) o.ObjectFlags |= FixedObject;
    }

    /// <summary>
    /// Every object of one kind becomes another, where it lies. A kept instance of it follows:
    /// it takes the new kind's id and name.
    /// </summary>
    private void ChangeItems(Step s)
    {
        int oldKind = s.Next();
        int newKind = s.Next();
        // Every object up to End is checked, and each one of the old kind changes. More than one
        // can change at once.
        for (int slot = 0; slot < _objects.End; slot++)
        {
            var o = _objects[slot];
            if (o == null || _objects.Data[slot] != oldKind) continue;
            _objects.Data[slot] = newKind;
            var kept = o.KeptInstance;
            if (kept != null)
            {
                kept.Id = (short)newKind;
                CopyName(_kinds[newKind].Name, kept.Name);
            }
        }
    }

    /// <summary>A fixed-length name, copied until either ends or a zero is copied.</summary>
    private static void CopyName(byte[] from, byte[] to)
    {
        for (int i = 0; i < from.Length && i < to.Length; i++)
        {
            to[i] = from[i];
            // The zero is copied before stopping. Bytes of the target past it are left as they
            // were.
            if (from[i] == 0) break;
        }
    }

    //== Blessings, damage and healing ==========================================

    private void Blessing(Step s)
    {
        int kind = s.Next();
        int how = s.Next();
        int box = s.Next();
        if (!InParty(s.Who)) return;
        int who = s.Who;
        var member = _w.Creatures[who];
        if (member.InUse == 0 || member.DeathState != 0) return;
        var player = Member(who);

        // A box already ticked turns any blessing into a plain heal, so each box gives its gift
        // only once per member.
        if (player.QuestFlags[box] != 0) kind = Heals;
        if (kind == GivesTrait)
        {
            if (how == UnknownClassValue)
            {
                how = 0;
                // The cast to ushort makes a negative class code very large, so it falls outside
                // the table. Then how stays 0 and the kind stays GivesTrait.
                ushort code = (ushort)player.ClassCode;
                if (code < AbilityClasses.Length)
                {
                    if (AbilityClasses[code]) { how = BlessedAbility; kind = RaisesAbility; }
                    else how = _random.Next(2) == 0 ? TraitA : TraitB;
                }
            }
            // Half the time a trait becomes an ability instead.
            if (kind == GivesTrait && _random.Next(2) != 0) { how = BlessedAbility; kind = RaisesAbility; }
            // A trait the member already has becomes a heal rather than a repeat. This check comes
            // after the coin flip, so it only applies to blessings still giving a trait.
            if (kind == GivesTrait && _seams.Traits.HasTrait(who, how)) kind = Heals;
        }
        switch (kind)
        {
            case Heals:
            {
                _seams.Sound(HealSound);
                member.HitPoints = member.MaxHitPoints;
                _seams.RestoreMana(who);
                foreach (int resist in Cures) _seams.Cure(who, resist);
                _seams.TellMember(who, 0);
                break;
            }
            case RaisesHitPoints:
            {
                _seams.Sound(BlessingSound);
                _seams.Line(EventLine.BlessingHitPoints, who, how);
                member.MaxHitPoints = (short)(member.MaxHitPoints + how);
                // how may be negative. The maximum never drops below 1, and current hit points are
                // cut down to it. The player record is then set from the creature record, so the
                // two agree.
                if (member.MaxHitPoints < 1) member.MaxHitPoints = 1;
                if (member.MaxHitPoints < member.HitPoints) member.HitPoints = member.MaxHitPoints;
                player.MaxHitPoints = member.MaxHitPoints;
                player.HitPoints = member.HitPoints;
                _seams.TellMember(who, 0);
                break;
            }
            case RaisesAbility:
            {
                // An ability index outside 0..7 picks one of the eight at random. BlessedAbility
                // (5) is always in range.
                if (how is < 0 or >= 8) how = _random.Next(8);
                _seams.Sound(BlessingSound);
                _seams.Line(EventLine.BlessingAbility, who, how);
                player.Abilities[how]++;
                // The creature record's copy follows the player's, so both show the raised value.
                NpcMachine.Mirror(member, how) = player.Abilities[how];
                _seams.TellMember(who, 1);
                break;
            }
            case GivesTrait:
                _seams.Sound(BlessingSound);
                _seams.Line(EventLine.BlessingTrait, who, how);
                _seams.GiveTrait(who, how);
                _seams.TellMember(who, 1);
                break;
        }
        // The box is ticked after the gift, whatever kind it ended up as. Only the multiplayer
        // controller passes it on.
        if (player.QuestFlags[box] == 0)
        {
            player.QuestFlags[box] = 1;
            if (_w.MultiPlayer && _w.Controller) _seams.TellQuestFlag(who, box);
        }
    }

    private void DamageMember(Step s)
    {
        // Both operands are read before the check on Who, so Pc stays in step when there is no one
        // to hurt.
        int amount = s.Next(), poison = s.Next();
        if (s.Who == -1) return; // no one to hurt
        // The product is taken before the division. For example, amount 30 gives 120 / 3 = 40,
        // less the draw on 15. Amount 10 gives 13, less the draw on 5.
        int suffered = amount * 4 / 3 - _random.Next(amount / 2);
        var hit = _seams.Hurt(s.Who, suffered, DamageSound, DamageKind);
        if (hit.Hurt)
        {
            _seams.Line(EventLine.Damage, s.Who, suffered);
            if (hit.MadeLine) _seams.Line(EventLine.CalleeLine, s.Who, suffered); // the one the hurt made it say
        }
        if (poison != 0 && _w.Creatures[s.Who].DeathState == 0)
            if (_seams.Poison(s.Who, poison, PoisonUnit)) _seams.Line(EventLine.PoisonLine, s.Who, poison);
    }

    //== Asking about who carries and wears what ================================

    private void IfHasItem(Step s)
    {
        int kind = s.Next();
        s.JumpIf(InPartyOrJustPast(s.Who) && _w.Seams.MemberHasItem(s.Who, kind) != -1);
    }

    private void IfEquipped(Step s)
    {
        int kind = s.Next();
        s.JumpIf(InPartyOrJustPast(s.Who) && _seams.MemberWears(s.Who, kind) != -1);
    }

    private void IfUsingItem(Step s)
    {
        int kind = s.Next();
        s.JumpIf(InParty(s.Who) && UsedSlot(s.Who, kind) != -1);
    }

    private void UsedItemGone(Step s)
    {
        int kind = s.Next();
        if (!InPartyOrJustPast(s.Who)) return;
        int slot = UsedSlot(s.Who, kind);
        if (slot != -1) _seams.RemoveItem(s.Who, slot); // the use happened; now it is gone
    }

    private void UsedItemCharge(Step s)
    {
        int kind = s.Next();
        if (!InParty(s.Who)) return;
        int slot = UsedSlot(s.Who, kind);
        if (slot == -1) return;
        // Charges 3 leaves 2 and keeps the item. Charges 1 leaves 0 and removes it. An item at 0
        // or below is removed without a decrement.
        var item = Member(s.Who).Items[slot];
        // One charge is spent; the item goes once none are left.
        if (item.Charges > 0 && --item.Charges > 0) return;
        _seams.RemoveItem(s.Who, slot);
    }

    private void ItemToItem(Step s)
    {
        int given = s.Next(), taken = s.Next();
        if (!InPartyOrJustPast(s.Who)) return;
        int slot = UsedSlot(s.Who, given);
        if (slot != -1) _seams.ChangeItem(s.Who, slot, taken);
    }

    private void SetQuestFlagIf(Step s)
    {
        int box = s.Next(), from = s.Next(), to = s.Next();
        if (!InPartyOrJustPast(s.Who)) return;
        var player = Member(s.Who);
        if (player.QuestFlags[box] != from) return;
        player.QuestFlags[box] = (byte)to;
        if (_w.MultiPlayer && _w.Controller) _seams.TellQuestFlag(s.Who, box);
    }

    //== Pools, fire and monsters ===============================================

    private void MagicPool(Step s)
    {
        int f = s.Next();
        if (s.Who != -1) _hazards.InPool(f, s.Who);
    }

    private void MagicFire(Step s)
    {
        int f = s.Next();
        if (s.Who != -1) _hazards.InFire(f, s.Who);
    }

    private void GenerateMonsters(Step s)
    {
        int kind = s.Next();
        var where = s.NextPlace();
        where = InBsp(where, s.Next(), "DEEP6: GENMONSTER BSP IS NULL");
        int number = s.Next(), variety = s.Next();
        int target = _w.Seams.FindATarget(_w.Steered);
        _seams.TrackTheMonsters(_seams.GenerateEncounter(target, where, kind, number, variety));
    }

    private void SpawnMonster(Step s)
    {
        int kind = s.Next();
        var where = s.NextPlace();
        where = InBsp(where, s.Next(), "DEEP6: GENMONSTER BSP IS NULL");
        var heading = new Vec3(0f, s.Next(), 0f);
        float shield = s.Next();
        int shielded = s.Next();
        int target = s.Who == -1 ? _w.Seams.FindATarget(_w.Steered) : s.Who;
        _seams.SpawnMonster(target, where, heading, kind, shield, shielded);
    }

    private void IfMonsterAlive(Step s)
    {
        int kind = s.Next();
        bool answer = false;
        // Past the party's records: a monster of the kind in use, not dying and not inactive.
        for (int slot = FirstCreature; slot < _w.Creatures.Count && !answer; slot++)
        {
            var monster = _w.Creatures[slot];
            // Dying means DeathState 3 or more. An AiFlags value with bit 2 set counts as
            // inactive. The loop stops at the first match.
            answer = monster.InUse != 0 && monster.Kind == kind && monster.DeathState < 3
                && (monster.AiFlags & 2) == 0;
        }
        s.JumpIf(answer);
    }

    //== Getting somewhere else =================================================

    private void MoveToNav(Step s, bool terrainToo, bool turn)
    {
        int nav = s.Next(), number = s.Next();
        float how = s.Next();
        if (nav != -1)
        {
            number = _w.Seams.NavPointIndex(nav, number);
            // An index of 0 or below means the point was not found, and nothing moves.
            if (number <= 0) return;
        }
        else if (!terrainToo) return;
        // With nav -1, only the turning form gets here, and it passes the operand number through
        // unconverted.
        _moves.MoveToNavPoint(s.Who, _seams.NavPointPlace(nav, number), how, turn);
    }

    private void RotateToNav(Step s)
    {
        int nav = s.Next(), number = s.Next();
        if (nav == -1) return;
        number = _w.Seams.NavPointIndex(nav, number);
        if (number > 0) _moves.RotateToNavPoint(s.Who, _seams.NavPointPlace(nav, number));
    }

    private void Teleport(Step s)
    {
        var to = s.NextPlace();
        int bsp = s.Next();
        _moves.Teleport(s.Who, bsp, InBsp(to, bsp, "DEEP6: TELEPORT BSP IS NULL"));
    }

    private void TeleportObject(Step s)
    {
        var to = s.NextPlace();
        int bsp = s.Next();
        to = InBsp(to, bsp, "DEEP6: TELEPORT BSP IS NULL");
        // The slice operand comes before the object id, and the unconverted slice is passed on
        // along with the moved point.
        _moves.Teleport(Slot(s.Next()), bsp, to);
    }

    private void Ladder(Step s)
    {
        // The four ids are read and passed in script order.
        Span<int> ids = [Slot(s.Next()), Slot(s.Next()), Slot(s.Next()), Slot(s.Next())];
        _effects.LadderClimb(s.Who, ids);
    }

    private void IfObjectInBound(Step s)
    {
        var watched = _w.Creatures[Slot(s.Next())];
        int box = s.Next();
        s.JumpIf(watched.InUse != 0 && _w.BoundAreas[box].Contains(watched.Position));
    }

    //== Spells and their traps =================================================

    private void EffectAtObject(Step s)
    {
        int effect = s.Next(), spell = s.Next(), bsp = s.Next();
        var at = ObjectOrFault(Slot(s.Next()));
        int lift = s.Next();
        _effects.Spell(effect, spell, bsp, at.Position, who: -1, Lifted(at, lift), toTarget: true);
    }

    private void EffectFromPlace(Step s)
    {
        int effect = s.Next(), spell = s.Next(), bsp = s.Next();
        var at = ObjectOrFault(Slot(s.Next()));
        int lift = s.Next();
        var elsewhere = s.NextPlace();
        elsewhere = InBsp(elsewhere, s.Next(), "DEEP6: SETOBJECT BSP IS NULL");
        // Only op 54 sends the spell to its target.
        _effects.Spell(effect, spell, bsp, elsewhere, who: -1, Lifted(at, lift), toTarget: s.Op == 54);
    }

    private void EffectAtMember(Step s)
    {
        int effect = s.Next(), spell = s.Next(), bsp = s.Next();
        int member = Slot(s.Next());
        int lift = s.Next();
        if (s.Who < 0) return;
        var player = _w.Creatures[s.Who];
        // A dead member is skipped.
        if (player.InUse == 0 || player.DeathState != 0) return;
        // The spell's returned point becomes the member's position.
        player.Position = _effects.Spell(effect, spell, bsp, Lifted(ObjectOrFault(member), lift),
            s.Who, player.Position, toTarget: false);
    }

    private void EffectBetween(Step s)
    {
        int effect = s.Next(), spell = s.Next(), bsp = s.Next();
        var from = s.NextPlace();
        var to = s.NextPlace();
        int where = s.Next();
        from = InBsp(from, where, "DEEP6: SETOBJECT BSP IS NULL");
        to = InBsp(to, where, "DEEP6: SETOBJECT BSP IS NULL");
        // Both ends use the same slice. The spell goes to its target only when bsp is -1.
        _effects.Spell(effect, spell, bsp, from, who: -1, to, toTarget: bsp == -1);
    }

    private static Vec3 Lifted(WorldObject o, int lift)
    {
        // Only the height changes. The lift is added in double and narrowed to float.
        return o.Position with { Y = (float)((double)lift + o.Position.Y) };
    }

    //== Sounds, words and scenery ==============================================

    private void PlaySound(Step s)
    {
        _seams.Sound(s.Next());
    }

    private void TextMessage(Step s)
    {
        int t = s.Next(), resource = s.Next();
        int typed = InParty(s.Who) ? Member(s.Who).Player : 0;
        _seams.TextMessage(typed, t, resource);
    }

    private void ShowText(Step s)
    {
        int block = s.Next();
        if (block != 0) _seams.ShowText(block);
    }

    private void TwiddleProp(Step s)
    {
        int slot = Slot(s.Next());
        int state = s.Next();
        _seams.TwiddleProp(slot, state, s.Next());
    }

    private void AnimateObject(Step s)
    {
        int slot = Slot(s.Next());
        int cycle = s.Next();
        var o = Object(slot);
        if (o == null) return;
        _w.Seams.AnimateSwitchProp(slot, cycle);
        // Only the chime prop sounds, and only when it has a sound above zero.
        if (_objects.Data[slot] == ChimeProp)
        {
            int sound = _seams.PropSound(ChimeProp);
            if (sound > 0)
                _seams.SoundAt(sound, kind: PropSoundKind, slot, new Vec3(0f, o.ModelLift, ChimeReach));
        }
    }

    private void HidePolygons(Step s)
    {
        int slot = Slot(s.Next());
        int parts = s.Next();
        int cycle = s.Next();
        if (Object(slot) == null) return;
        // No more groups than the prop has, and never more than four.
        int available = _seams.PolygonGroups(slot);
        // For example, a prop with 6 groups asked for 5 hides 4, and one with 2 asked for 3 hides
        // 2.
        if (available < parts) parts = available;
        if (parts > MostPolygonGroups) parts = MostPolygonGroups;
        _w.Seams.HidePolygons(slot, (byte)parts, (byte)cycle);
        _seams.TellPolygons(slot, parts, cycle);
    }

    private void SwapObjects(Step s)
    {
        int firstSlot = Slot(s.Next());
        int secondSlot = Slot(s.Next());
        if (Object(firstSlot) is not { } first) return;
        if (Object(secondSlot) is not { } second) return;
        var exchange = first.Position;
        // Both objects leave the grid before either moves. Each is then re-placed at its new
        // position.
        _seams.ObjectLeavesGrid(firstSlot);
        _seams.ObjectLeavesGrid(secondSlot);
        first.Position = second.Position with { X = X87.LoadStore(second.Position.X) };
        second.Position = exchange;
        _seams.PlaceCollisionBase(firstSlot);
        _seams.PlaceCollisionBase(secondSlot);
        _seams.RegisterOnTerrain(firstSlot);
        _seams.ObjectEntersGrid(firstSlot);
        _seams.RegisterOnTerrain(secondSlot);
        _seams.ObjectEntersGrid(secondSlot);
        if (_w.MultiPlayer && _w.Controller)
            _seams.TellMoved([firstSlot, secondSlot]);
    }

    private void MoveProp(Step s)
    {
        int slot = Slot(s.Next());
        var to = s.NextPlace();
        to = InBsp(to, s.Next(), "DEEP6: MOVEPROP BSP IS NULL");
        if (Object(slot) is not { } moved) return;
        _seams.ObjectLeavesGrid(slot);
        moved.Position = to;
        _seams.PlaceCollisionBase(slot);
        _seams.RegisterOnTerrain(slot);
        _seams.ObjectEntersGrid(slot);
        if (_w.MultiPlayer && _w.Controller) _seams.TellMoved([slot]);
    }

    private void PropWalk(Step s)
    {
        int slot = Slot(s.Next());
        var to = s.NextPlace();
        to = InBsp(to, s.Next(), "DEEP6: PROPWALK BSP IS NULL");
        _effects.SetPropMove(slot, s.Next(), to);
    }

    private void SetNavFlag(Step s)
    {
        int number = s.Next(), nav = s.Next(), walkable = s.Next();
        // Operands come as number, then nav, the reverse of MoveToNav. A number of 0 or below
        // skips the instruction.
        if (number > 0) number = _w.Seams.NavPointIndex(nav, number);
        if (number > 0) _w.Seams.MarkNavPoint(nav, number, walkable != 0);
    }

    //== Codes, weather and the town ============================================

    private void Combination(Step s)
    {
        // The four states are read as decimal digits. For example, 1, 2, 3, 4 gives 1234. A state
        // above 9 spills into the next digit: 0, 0, 12, 0 gives 120.
        int c = _w.States[s.Next()] * 1000 + _w.States[s.Next()] * 100
            + _w.States[s.Next()] * 10 + _w.States[s.Next()];
        int want = s.Next(), marker = s.Next(), put = s.Next();
        // The marker is set only on an exact match, and is never cleared by a wrong code.
        if (c == want) _w.States[marker] = (byte)put;
    }

    private void SwitchFromState(Step s)
    {
        int sw = s.Next(), state = s.Next();
        // Through the hit entry so the level's link switches follow it.
        s.Machine.HitLinkSwitch(-1, sw, _w.States[state] != 0 ? 1 : 0);
    }

    private void StateFromSwitch(Step s)
    {
        int state = s.Next(), sw = s.Next();
        _w.States[state] = _w.Switches[sw].On;
    }

    private void IfSwitchOn(Step s)
    {
        int sw = s.Next();
        s.JumpIf(_w.Switches[sw].On != 0);
    }

    private void SetWeather(Step s)
    {
        _state.Weather.Kind = s.Next();
    }

    private void LoadSegment(Step s)
    {
        int dungeon = s.Next(), map = s.Next(), surface = s.Next(), cover = s.Next();
        _state.Segment = new SegmentRequest(dungeon, map, surface, cover, s.Next());
    }

    private void EnterTown(Step s)
    {
        int number = s.Next();
        // The town number is read whatever it is. An out-of-range one leaves the state untouched.
        if (number < 0 || number >= Towns) return; // no such town
        _state.TownNumber = number;
        _state.GameState = 14;
    }

    private void EndGame(Step s)
    {
        // The operand picks the ending movie; an unknown one shows the first.
        int code = s.Next();
        _state.TownNumber = EndingTown;
        _state.GameState = 14;
        // Codes 0..2 give movies 1..3, and any other code gives 1.
        _state.EndingMovie = (code is >= 0 and < Towns ? code : 0) + 1;
    }
}
