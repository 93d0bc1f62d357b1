using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;
namespace QUAVIRA.Core.Interface;

// keyboard command rules: the view distance, the up/down axis and the
// dialog window size
public static class KeyCommandRules
{
    public const int NearestView = 8;
    public const int FarthestView = 16;
    public const int InspectMode = 36;
    public const int SmallWindow = 0;
    public const int TallWindow = 1;
    public const int TrapWindow = 2;

    // steps the view distance by one, kept between the nearest and the
    // farthest view
    public static (int Distance, bool Changed) ViewDistance(int distance, bool nearer, bool farther)
    {
        bool changed = false;
        // When both are asked, the steps cancel but Changed is still true, so 12 stays 12. At 8
        // only the step out applies, giving 9.
        if (nearer && distance > NearestView)
        {
            distance--;
            changed = true;
        }
        if (farther && distance < FarthestView)
        {
            distance++;
            changed = true;
        }
        return (distance, changed);
    }

    // axis 1 maps to 0, any other axis to 1
    public static int UpDownAxis(int axis) => axis == TallWindow ? 0 : 1;

    // no dialog window while inspecting or for the trap window; a small
    // window becomes tall and a larger one small
    public static int? DialogWindow(int size, int readyMode)
    {
        if (readyMode == InspectMode || size == TrapWindow)
        {
            return null;
        }
        return size > SmallWindow ? SmallWindow : TallWindow;
    }
}

// what the pointer tests read of a creature: its kind flags, its death
// state and whether it is an npc at peace
public readonly record struct TargetCreature(
    byte KindFlags,
    byte KindFlags2,
    short DeathState,
    bool NpcAtPeace);

// what the pointer rules ask of the game
public interface IPointerFacts
{
    int ReadyMode(int member);
    int SpecialOperation(int member);
    int ReadyTarget(int member);
    int SafeMode { get; }
    bool SafeModeOverride { get; }
    int ReadySpellRow(int member);
    int ReadyItemSlot(int member);
    (int Command, int Spell) Item(int member, int slot);

    // the spell row a carried item casts (Lib_34B9, WW #52)
    int ItemSpellRow(int spellId);

    // a spell row's targeting (Lib_358B_GoodBadMagic)
    int Targeting(int row);
    TargetCreature Creature(int slot);
    PropKind? Prop(int objectSlot);

    // whether an entity shows its name, always by default
    bool EntityNamed(uint target) => true;
}

// which pointer shows over a target, the view or the party roster
public static class PointerRules
{
    private const int SpellMode = 16;
    private const int UseMode = 17;
    private const int FightMode = 21;
    private const int GuardMode = 30;
    private const int UseAllMode = 31;
    private const int TalkMode = 33;
    private const int StealMode = 34;
    private const int ShopMode = 35;
    private const int InspectMode = 36;
    private const int SpecialMode = 70;
    private const int MapMode = 71;
    private const int NoRow = -1;
    private const int SummonedRows = 1000;

    // the first creature slot after the party
    private const int FirstCreature = 6;

    // the pointed object's flag bits
    private const uint SpoilsBit = 0x02000000;
    private const uint ShipBit = 0x04000000;
    private const uint ItemBit = 0x08000000;
    private const uint SideBit = 0x20000000;
    private const uint EntityBit = 0x80000000;
    private const uint UnnamedBits = 0x64000000;

    // the targeting a spell needs to aim at a dead creature
    private const int Resurrect = 5;

    // command 9 never targets a creature (WW #42)
    private const int TrapSpell = 9;

    // command 6 is not refused by safe mode
    private const int MindSpell = 6;

    // CMonTable[].Type+0x27 = 64, the ship (WW #40)
    private const byte ShipKind = 64;

    // a prop kind flag that lets an item show its name (WW #81)
    public const byte NamedProp = 4;

    // the pointer for the ready mode and, in special mode, the special
    // operation (Lib_318A_SetPointer)
    public static GamePointer Action(int readyMode, int specialOperation) => readyMode switch
    {
        SpellMode => GamePointer.Sorcery,
        UseMode => GamePointer.Use,
        GuardMode => GamePointer.Drag,
        UseAllMode => GamePointer.Give,
        TalkMode => GamePointer.Talk,
        StealMode or InspectMode => GamePointer.Thief,
        ShopMode or MapMode => GamePointer.Point,
        SpecialMode => specialOperation switch
        {
            0 => GamePointer.Breath,
            1 => GamePointer.Gaze,
            2 => GamePointer.Curse,
            3 => GamePointer.Vampire,
            4 => GamePointer.Hide,
            _ => GamePointer.Fight,
        },
        _ => GamePointer.Fight,
    };

    // the target class of a pointed object: 0 target, 1 blue target,
    // 2 no target, 3 no blue target; peace tells a target that safe
    // mode refused (WW #38)
    public static int TargetType(IPointerFacts facts, int member, uint target, out bool peace)
    {
        var refTarget = new ObjectRef(target);
        int slot = refTarget.Index;
        peace = false;
        // The ship bit is tested before anything else, and its class never reports peace.
        if ((target & ShipBit) != 0)
        {
            return (facts.Creature(slot).KindFlags & ShipKind) != 0 ? 1 : 3;
        }
        int mode = facts.ReadyMode(member);
        (int command, int spellRow) = Magic(facts, member, mode);
        // Any nonzero command counts as a spell, including -1 while guarding, so guarding ends in
        // class 1 or 3.
        bool spellTarget = command != 0;
        bool redOk = true;
        if (refTarget.IsCreature)
        {
            // A trap spell or inspect mode never lets a creature be targeted.
            if (command == TrapSpell || mode == InspectMode)
            {
                redOk = false;
            }
            else if (mode == GuardMode)
            {
                short dead = facts.Creature(slot).DeathState;
                // In guard mode, death states 0 and 2 are refused and any other state is allowed.
                redOk = dead is not 0 and not 2;
            }
            else if (slot == member)
            {
                redOk = facts.ReadyTarget(member) != 1;
            }
            else if (slot < FirstCreature)
            {
                redOk = facts.ReadyTarget(member) != 2;
                // Safe mode refuses plain commands at other party members, unless safe mode is at
                // 1 and the override key is held.
                if (facts.SafeMode > 0
                    && command is NoRow or 0)
                {
                    if (facts.SafeMode > 1 || !facts.SafeModeOverride)
                    {
                        peace = true;
                        redOk = false;
                    }
                }
            }
            else
            {
                TargetCreature creature = facts.Creature(slot);
                // These flags return before the safe mode and death tests. Their order matters:
                // flag 64, or bit 1 of the second flags, wins over flag 128.
                if ((creature.KindFlags & ShipKind) != 0 || (creature.KindFlags2 & 1) != 0)
                {
                    return 1;
                }
                if ((creature.KindFlags & 128) != 0)
                {
                    return 3;
                }
                if ((creature.KindFlags & 2) != 0)
                {
                    return 1;
                }
                if (facts.SafeMode > 0)
                {
                    // With the override key held, safe mode refuses nothing.
                    if (creature.NpcAtPeace && command == 0
                        && !facts.SafeModeOverride)
                    {
                        peace = true;
                        redOk = false;
                    }
                    // Commands 0, 1 and 6 pass this test, and any other spell class is refused.
                    if (command is not (0 or 1 or MindSpell)
                        && !facts.SafeModeOverride)
                    {
                        peace = true;
                        redOk = false;
                    }
                }
                // Ready target 2 refuses any other creature but clears peace, so it does not read
                // as a safe mode refusal.
                if (facts.ReadyTarget(member) == 2)
                {
                    peace = false;
                    redOk = false;
                }
            }
            // A creature at death state 3 or more is refused, except while guarding or stealing or
            // when the ready spell row's targeting is 5. This also clears any peace set above.
            if (facts.Creature(slot).DeathState >= 3 && mode != GuardMode
                && mode != StealMode && (spellRow == NoRow || facts.Targeting(spellRow)
                    != Resurrect))
            {
                peace = false;
                redOk = false;
            }
        }
        else if (refTarget.IsItem)
        {
            // Items return before the death test: 3 with the spoils bit, else 1.
            return (target & SpoilsBit) != 0 ? 3 : 1;
        }
        else if (refTarget.IsProp)
        {
            if (mode == GuardMode)
            {
                return 1;
            }
            PropKind? prop = facts.Prop(slot);
            // A missing prop reads as kind 0 and ends as class 3.
            byte type = prop?.Kind ?? 0;
            byte type2 = prop?.Kind2 ?? 0;
            // Bits 16 and 1 of the kind give class 1.
            if ((type & SpellMode) != 0 || (type & 1) != 0)
            {
                return 1;
            }
            if ((type2 & 64) != 0)
            {
                return 0;
            }
            if ((type2 & 128) != 0)
            {
                return 1;
            }
            // Any other prop ends as class 3.
            spellTarget = true;
            redOk = false;
        }
        else if ((target & EntityBit) != 0)
        {
            // Tested after the creature, item and prop checks, so only a bare entity gets class 1
            // here.
            return 1;
        }
        // Classes 0 and 1 are allowed and 2 and 3 refused; the odd classes are spell targets.
        if (!redOk)
        {
            return spellTarget ? 3 : 2;
        }
        return spellTarget ? 1 : 0;
    }

    // the pointer over the view: a target's class while no hold mode is
    // active, else the look or walk pointer, the ready action inside
    // the view or the plain pointer
    public static GamePointer World(IPointerFacts facts, int member, uint target, int holdMode, bool outsideView)
    {
        // An unnamed target becomes 0 and gets the hold mode pointer instead.
        target = NamedTarget(target, slot => facts.Creature(slot).KindFlags, facts.Prop, facts.EntityNamed);
        if (target != 0 && holdMode == 0)
        {
            return TargetType(facts, member, target, out _) switch
            {
                0 => GamePointer.Target,
                1 => GamePointer.BlueTarget,
                2 => GamePointer.NoTarget,
                _ => GamePointer.NoBlueTarget,
            };
        }
        // Hold mode 0 outside the view, or any hold mode above 2, shows the plain pointer.
        return holdMode switch
        {
            1 => GamePointer.Look,
            2 => GamePointer.Walk,
            0 when !outsideView => Action(facts.ReadyMode(member), facts.SpecialOperation(member)),
            _ => GamePointer.Point,
        };
    }

    // the target whose name may show: 0 for a creature with the ship
    // flag, an entity not named yet or an item whose prop is not a named
    // one (WW #40)
    public static uint NamedTarget(
        uint target,
        Func<int, byte> creatureKindFlags,
        Func<int, PropKind?> prop,
        Func<uint, bool>? entityNamed = null)
    {
        int slot = new ObjectRef(target).Index;
        // A side target without the ship bit is hidden when its creature has flag 64.
        if ((target & ShipBit) == 0
            && (target & SideBit) != 0)
        {
            return (creatureKindFlags(slot) & ShipKind) != 0 ? 0 : target;
        }
        // Without a callback, every entity passes.
        if ((target & EntityBit) != 0 && entityNamed is not null
            && !entityNamed(target))
        {
            return 0;
        }
        // UnnamedBits holds the ship bit, the side bit and 0x40000000; with any of them set, the
        // prop test is skipped. An item with no prop is hidden.
        if ((target & UnnamedBits) == 0
            && (target & ItemBit) != 0
            && (prop(slot) is not { } kind || (kind.Kind & NamedProp) == 0))
        {
            return 0;
        }
        return target;
    }

    // outside the 100,0 to 539,373 view, or from line 289 down while
    // the dialog size is 1 (WW #38)
    public static bool OutsideView(int x, int y, int dialogSize) =>
        x < 100 || y < 0 || x >= 540 || y >= 374
            || (dialogSize == 1 && y >= 289);

    // the ready command class and its spell row: a spell's or an item's
    // targeting, -1 while guarding, 1 to give, talk or shop, 0 otherwise
    // (Lib_3134_GetMagicId, Lib_34B9_GetItemMagicId, WW #52)
    private static (int Command, int Spell) Magic(IPointerFacts facts, int member, int mode)
    {
        switch (mode)
        {
        case SpellMode:
        {
            int spell = facts.ReadySpellRow(member);
            return (GoodBadMagic(facts, spell), spell);
        }

        case UseMode:
        {
            (int command, int spellId) = facts.Item(member, facts.ReadyItemSlot(member));
            // An item with no command or no positive spell id counts as a plain command with no
            // row.
            if (command == 0 || spellId <= 0)
            {
                return (0, NoRow);
            }
            int spell = facts.ItemSpellRow(spellId);
            return (GoodBadMagic(facts, spell), spell);
        }

        case GuardMode:
            return (NoRow, NoRow);

        case UseAllMode:
        case TalkMode:
        case ShopMode:
            return (1, NoRow);

        case SpecialMode:
            // Only operation 4 counts as 1; the rest are plain.
            return (facts.SpecialOperation(member) == 4 ? 1 : 0, NoRow);

        default:
            return (0, NoRow);
        }
    }

    // the target class for pointing at a roster member, as TargetType
    // while the override key is held, else -1 for a plain and -2 for a
    // spell command (WW #42)
    public static int RosterType(IPointerFacts facts, int actor, int target, out bool allowed)
    {
        int mode = facts.ReadyMode(actor);
        (int command, int spellRow) = Magic(facts, actor, mode);
        // The ready mode decides first, and special mode allows only operations outside 0 to 3.
        allowed = mode switch
        {
            FightMode or GuardMode or StealMode or ShopMode or InspectMode or MapMode => false,
            SpecialMode => facts.SpecialOperation(actor) is > 3 or < 0,
            _ => true,
        };
        if (command == TrapSpell || mode == InspectMode || mode == GuardMode)
        {
            allowed = false;
        }
        else if (actor == target)
        {
            allowed = allowed && facts.ReadyTarget(actor) != 1;
        }
        else
        {
            // Slots past the party are never allowed.
            allowed = allowed && target < FirstCreature
                && facts.ReadyTarget(actor) != 2;
            if (facts.SafeMode > 0 && command is NoRow or 0)
            {
                if (facts.SafeMode > 1 || !facts.SafeModeOverride)
                {
                    allowed = false;
                }
            }
        }
        // There is no guard or steal exception here, because guard mode is already refused above.
        if (facts.Creature(target).DeathState >= 3
            && (spellRow == NoRow || facts.Targeting(spellRow) != Resurrect))
        {
            allowed = false;
        }
        bool green = command != 0;
        // Without the override key the result is -1 or -2 whatever allowed says, but allowed is
        // still returned for RosterHintOf.
        if (facts.SafeModeOverride)
        {
            return allowed ? (green ? 1 : 0) : (green ? 3 : 2);
        }
        return green ? -2 : -1;
    }

    public static RosterHint RosterHintOf(
        int type, bool allowed, bool selectable, int actor, int target, int targetAction)
    {
        // Any class from the override key gets no hint.
        if (type >= 0)
        {
            return RosterHint.None;
        }
        if (selectable && allowed)
        {
            return RosterHint.OverrideKey;
        }
        // Otherwise the actor's own slot gets Review, and a target action of 0 or 1 gets Select.
        return target == actor ? RosterHint.Review : targetAction is 0 or 1
            ? RosterHint.Select : RosterHint.None;
    }

    /// <summary>
    /// The negative types from RosterType show the plain pointer.
    /// </summary>
    public static GamePointer RosterPointer(int type) => type switch
    {
        0 => GamePointer.Target,
        1 => GamePointer.BlueTarget,
        2 => GamePointer.NoTarget,
        3 => GamePointer.NoBlueTarget,
        _ => GamePointer.Point,
    };

    // a spell row's targeting, 1 for the summoned rows
    // (Lib_358B_GoodBadMagic, WW #40)
    public static int GoodBadMagic(IPointerFacts facts, int row) =>
        row < SummonedRows ? facts.Targeting(row) : 1;
}
