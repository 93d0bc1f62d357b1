/*
 * Converts one spell cast into rows on the shared attack queue. Cast resolves the spell to an id
 * and looks that id up in the CueOf table. It then takes one of three paths: a deed row, a
 * self-effect row, or an effect row whose target, attachment and argument come from the recipe.
 * The deed and self-effect paths always add a sound row, while the effect path adds one unless the
 * recipe has no sound. Every row of a cast uses the animation value read from the fight rules at
 * that moment.
 */
namespace QUAVIRA.Core.Fight;

using System.Collections.Generic;
using QUAVIRA.Core.Creatures;

/// <summary>
/// Turns one queued spell cast into attack-queue rows: the spell's display
/// effect, an optional attachment and its sound, placed on the caster or on
/// the target. Spells with no entry in the table queue nothing.
/// </summary>
public sealed class CastSpellQueue
{
    /// <summary>
    /// Spell values below this are positions in the spell list, and the Id stored there is used.
    /// Values of 1000 and above are used as ids directly. For example, spell 5 looks up the Id at
    /// position 5, while spell 1040 stays 1040.
    /// </summary>
    private const int MonsterSpells = 1000;
    /// <summary>
    /// Cast skips the sound row when a recipe's sound equals this value.
    /// </summary>
    private const int NoSound = -1;
    private const int NoAttach = -1;
    /// <summary>
    /// This replaces the spell value as the effect row's argument when a recipe sets NoArgument.
    /// </summary>
    private const int NoArgument = -1;
    /// <summary>
    /// Every deed row passes this value to AddDeed, next to the original spell value.
    /// </summary>
    private const int DeedSpell = 16;
    /// <summary>
    /// AttachOf returns this for corpse turn 2 and AttachTurnOne for turn 1.
    /// </summary>
    private const int AttachTurnTwo = 22;
    private const int AttachTurnOne = 21;

    private readonly CreatureTable _table;
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly AttackQueue _queue;
    private readonly FightRules _rules;

    // One row recipe of a cast.
    private readonly record struct Cue(
        int Effect, int Attach, int Sound, short Flags = 0,
        bool OnCaster = false, bool NoArgument = false,
        bool AttachByTurn = false, int OnSelf = 0, bool IsDeed = false)
    {
        public int Effect { get; init; } = Effect;
        public int Attach { get; init; } = Attach;
        public int Sound { get; init; } = Sound;
        public short Flags { get; init; } = Flags;
        public bool OnCaster { get; init; } = OnCaster;
        public bool NoArgument { get; init; } = NoArgument;

        // The attachment is chosen by the caster's corpse turn.
        public bool AttachByTurn { get; init; } = AttachByTurn;

        // Effect shown instead when the caster targets itself; 0 for none.
        public int OnSelf { get; init; } = OnSelf;
        public bool IsDeed { get; init; } = IsDeed;

        /// <summary>
        /// Cast reads only the sound from a deed cue, so the effect of 0 and NoAttach here are
        /// never queued.
        /// </summary>
        public static Cue Deed(int sound) =>
            new(Effect: 0, Attach: NoAttach, Sound: sound, IsDeed: true);
    }

    public CastSpellQueue(
        CreatureTable table, IReadOnlyList<SpellFacts> spells,
        AttackQueue queue, FightRules rules)
    {
        _table = table;
        _spells = spells;
        _queue = queue;
        _rules = rules;
    }

    /// <summary>
    /// Applies one cast: resolves the spell's id, looks up its recipe and
    /// queues the deed, self-effect or effect rows together with the sound.
    /// </summary>
    public void Cast(int spell, int caster, int target)
    {
        // Only list positions are resolved through the spell list. A value below 1000 that is
        // outside the list makes the indexer fail before any row is queued.
        int id = spell < MonsterSpells ? _spells[spell].Id : spell;

        // An id with no recipe leaves the queue unchanged.
        if (CueOf(id) is not { } cue)
        {
            return;
        }

        int animation = _rules.Animation;
        // A deed queues the deed row and then its sound, with no NoSound check. Every deed recipe
        // in the table uses sound 64.
        if (cue.IsDeed)
        {
            _queue.AddDeed(caster, animation, target, DeedSpell, spell);
            _queue.AddSound(caster, animation, target, cue.Sound);
            return;
        }

        int onCreature = cue.OnCaster ? caster : target;
        // Self-casting a spell with an OnSelf effect puts that effect on the caster with no
        // attachment and flags 0. OnCaster, AttachByTurn and Flags are ignored here, and the sound
        // is added without the NoSound check. For example, id 30 cast on oneself shows effect 85
        // instead of 9.
        if (cue.OnSelf != 0 && target == caster)
        {
            _queue.AddEffect(
                caster, animation, caster, cue.OnSelf, spell,
                NoAttach, 0);
            _queue.AddSound(caster, animation, caster, cue.Sound);
            return;
        }

        // Only here is the caster's table entry read. For example, id 1003 with corpse turn 1
        // attaches 21, and with turn 0 it keeps 18.
        int attach = cue.AttachByTurn
            ? AttachOf(_table[caster].CorpseTurn, cue.Attach)
            : cue.Attach;
        _queue.AddEffect(
            caster, animation, onCreature, cue.Effect,
            cue.NoArgument ? NoArgument : spell, attach, cue.Flags);
        // Only ids 1001, 1015 and 1029 carry NoSound and so queue a single row.
        if (cue.Sound != NoSound)
        {
            _queue.AddSound(caster, animation, onCreature, cue.Sound);
        }
    }

    // Attachment by corpse turn: 1 and 2 have their own, else the given one.
    private static int AttachOf(short turn, int otherwise) =>
        turn switch
        {
            1 => AttachTurnOne,
            2 => AttachTurnTwo,
            _ => otherwise
        };

    /// <summary>
    /// Receives the resolved id from Cast and returns null for ids without a recipe, such as 1, 16
    /// or 1034.
    /// </summary>
    private static Cue? CueOf(int effect)
    {
        // Positional arguments are effect, attachment, sound and then flags, so the recipe for ids
        // 58 and 63 sets Flags to 32. Several ids share one recipe, and each arm builds a new
        // value on every call.
        return effect switch
        {
            2 or 7 or 13 or 69 or 70 => new Cue(48, NoAttach, 10),
            3 or 14 or 62 => new Cue(87, NoAttach, 10),
            4 => new Cue(44, NoAttach, 52),
            5 or 1040 or 1041 or 1042 => new Cue(87, NoAttach, 64),
            6 => new Cue(48, NoAttach, 53),
            8 or 64 or 85 => new Cue(88, NoAttach, 10),
            9 or 1002 or 1025 => new Cue(22, 17, 59),
            10 => new Cue(86, NoAttach, 59),
            11 or 15 => new Cue(48, NoAttach, 61),
            12 => new Cue(27, NoAttach, 56),
            17 => new Cue(9, 14, 67),
            18 or 89 or 92 or 95 or 1016 => new Cue(88, NoAttach, 64),
            19 => new Cue(87, NoAttach, 63),
            20 => new Cue(89, 14, 54),
            21 or 28 => new Cue(17, 14, 54),
            22 => new Cue(84, 14, 64),
            23 => new Cue(95, NoAttach, 59),
            24 => new Cue(0, 14, 11),
            25 => new Cue(25, 18, 11),
            26 => new Cue(82, NoAttach, 64),
            27 => new Cue(41, NoAttach, 11),
            29 or 81 => new Cue(86, NoAttach, 53),
            30 or 76 => new Cue(9, 14, 67, OnSelf: 85),
            31 => new Cue(4, 14, 11),
            32 => new Cue(69, NoAttach, 11),
            33 => new Cue(61, NoAttach, 11),
            35 => new Cue(73, 14, 604),
            36 => new Cue(78, NoAttach, 64),
            37 or 39 or 44 or 55 or 73 or 79 or 80 =>
                new Cue(87, NoAttach, 53),
            38 or 94 => new Cue(88, NoAttach, 609),
            41 or 97 or 1000 => new Cue(23, NoAttach, 63),
            42 or 83 => new Cue(94, 14, 59),
            43 or 1028 => new Cue(24, 18, 604),
            45 => new Cue(8, 14, 57),
            46 => new Cue(93, NoAttach, 608),
            47 or 49 or 50 or 51 => new Cue(33, NoAttach, 61),
            48 => new Cue(63, NoAttach, 604),
            52 => new Cue(87, NoAttach, 609),
            53 or 1022 => new Cue(91, NoAttach, 64),
            54 or 56 or 1008 or 1043 => new Cue(86, NoAttach, 64),
            57 or 74 or 91 => new Cue(85, NoAttach, 65),
            58 or 63 => new Cue(5, NoAttach, 53, 32),
            59 => new Cue(49, NoAttach, 611),
            60 => new Cue(50, NoAttach, 611),
            61 => new Cue(77, 14, 59),
            65 => new Cue(20, NoAttach, 66),
            66 => new Cue(68, NoAttach, 64),
            67 or 84 => new Cue(86, NoAttach, 10),
            71 => new Cue(67, 18, 11),
            72 => new Cue(13, 14, 13),
            75 => new Cue(74, 14, 11),
            77 => new Cue(6, 14, 12),
            82 => new Cue(2, 14, 60, OnSelf: 87),
            86 => new Cue(85, NoAttach, 53),
            87 => new Cue(62, NoAttach, 11),
            90 => new Cue(90, 14, 62),
            93 or 98 or 102 => new Cue(88, NoAttach, 605),
            96 => new Cue(10, 14, 58),
            99 or 105 => new Cue(11, 14, 55),
            100 or 1012 => new Cue(85, NoAttach, 64),
            103 => new Cue(70, 14, 60, OnSelf: 88),
            104 => new Cue(75, NoAttach, 605),
            1001 => new Cue(81, 18, NoSound),
            1003 => new Cue(24, 18, 604, AttachByTurn: true),
            1004 => new Cue(25, 18, 11, AttachByTurn: true),
            1005 => new Cue(26, NoAttach, 54),
            1006 => new Cue(22, 18, 59),
            1007 or 1009 => new Cue(88, NoAttach, 64, Flags: 4),
            1010 => new Cue(88, NoAttach, 64, OnCaster: true),
            1011 => new Cue(87, NoAttach, 64, OnCaster: true),
            1013 => new Cue(46, 14, 60, OnSelf: 87),
            1014 => new Cue(88, 14, 605),
            1015 or 1029 => new Cue(21, 18, NoSound),
            1017 => new Cue(88, NoAttach, 64, NoArgument: true),
            1018 => new Cue(89, 18, 54),
            1019 or 1020 or 1026 or 1027 or 1030 or 1031 or 1033 or 1037 or 1038 or 1039
                or 1044 or 1046 =>
                Cue.Deed(64),
            1021 => new Cue(67, 18, 11, AttachByTurn: true),
            1023 or 1024 => new Cue(96, 18, 64),
            1032 => new Cue(2, 18, 13),
            1035 => new Cue(23, 18, 63),
            1036 => new Cue(82, 17, 64),
            1045 => new Cue(46, 14, 60),
            _ => null
        };
    }
}
