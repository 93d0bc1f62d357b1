using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Items;

/// <summary>
/// One trap on an object. State runs Undecided, then Decided, then Open. Once a trap is Open,
/// Examine, Pry and Disarm no longer treat it as set.
/// </summary>
public sealed class Trap
{
    public const short Open = 0;                  // SHUT_STATE_OPEN
    public const short Undecided = 1;
    public const short Decided = 2;

    /// <summary>
    /// Bit k of Kinds allows kind k. Decide picks Kind as one set bit's index.
    /// </summary>
    public const int KindCount = 14;             // DEATH_TRAPS: `unsigned int Kinds` is a bit per kind.

    public int ObjectId;                         // SLOT_SHUT_TRAP_ID; the owning prop's object id (ItemRef.AsExtra)
    public int Kinds;                            // SLOT_SHUT_TRAP_TYPES
    public int Kind;                             // SLOT_SHUT_TRAP_TYPE: the one kind once decided, else 0
    public short State;                          // SLOT_SHUT_TRAP_STATE
    public short TreasureRecord;                 // SLOT_SHUT_TRAP_RECORD: DEATH_TREASURE to put in it
    public byte[] Ratings { get; } = new byte[6];   // SLOT_SHUT_TRAP_RATINGS: DEATH_TRAP_RATING_SIZE
    /// <summary>
    /// Bit n is member n. Ratings has six entries, so member indexes must stay 0..5.
    /// </summary>
    public short Inspected;                      // SLOT_SHUT_TRAP_INSPECTED: a bit per member
    /// <summary>
    /// Counts the set-offs. -1 marks the mechanism as jammed, and Examine then refuses it.
    /// </summary>
    public short SetOffs;                        // SLOT_SHUT_TRAP_SETOFFS
    public byte Level;                           // SLOT_SHUT_TRAP_LEVEL
    public byte NeverSprings;                    // SLOT_SHUT_TRAP_NOGO
    public byte AbsentChance;                    // SLOT_SHUT_TRAP_CHANCE
    public byte MonsterChance;                   // SLOT_SHUT_TRAP_MCHANCE
    public short MonsterType;                    // SLOT_SHUT_TRAP_MTYPE
    public int MonsterKind;                      // SLOT_SHUT_TRAP_MKIND
}

// ordi1.cpp:8440-8760 `TrapStuff`, 7678-7792 `HandleTrap` and 7150-7450 `InspectTrapStuff`. A 'trap' is
// the mechanism built into a chest, door or item: it belongs to that object, so it opens, queues the
// spells, and shows the search/ouch lines and the disarming.
public sealed class TrapRules
{
    private const int NoTrap = -1, Busy = -2, FighterRoles = 3, AnyRole = 0;
    private const int Unlocked = -1, Thief = 3, MostLevels = 10;
    private const int DisarmCry = 18, BlownCry = 19;
    private const float MonsterLift = 140f;
    private const short MonsterOut = 1, MonsterOther = 2;   // CreateJumpInCreature arg0, ordi1.cpp:7724
    private const int OutSequence = 250, OtherSequence = 251;
    private const int MonsterExtension = 3;          // ANI_SHUT_EXTEND_MONSTERS: EX_OPEN
    private const int SpringsQuietly = 2, FromAfar = 4;   // ordi3.cpp:164-165
    private const int Dexterity = 3;
    private const int TrapTrait = 8, DisarmAbility = 21;
    private const int TreasureProp = 16, SwitchProp = 1;

    private readonly IReadOnlyList<Trap> _traps;
    private readonly Events.ObjectIds _ids;
    private readonly LevelObjects _objects;
    private readonly Creatures.CreatureTable _table;
    private readonly Characters.Party _party;
    private readonly Characters.CharacterSheet _sheet;
    private readonly KeyRules _keys;
    private readonly IReadOnlyList<Events.EventSwitch> _switches;
    private readonly Fight.BlowLanding _landing;
    private readonly Fight.SpellRules _spellRules;
    private readonly BoxTreasure _boxes;
    private readonly ItemDeeds _deeds;
    private readonly GameRandom _random;
    private readonly ITrapSeams _seams;

    public TrapRules(IReadOnlyList<Trap> traps, Events.ObjectIds ids, LevelObjects objects,
        Creatures.CreatureTable table, Characters.Party party, Characters.CharacterSheet sheet,
        KeyRules keys, IReadOnlyList<Events.EventSwitch> switches, Fight.BlowLanding landing,
        Fight.SpellRules spellRules, BoxTreasure boxes, ItemDeeds deeds, GameRandom random,
        ITrapSeams seams)
    {
        _traps = traps;
        _ids = ids;
        _objects = objects;
        _table = table;
        _party = party;
        _sheet = sheet;
        _keys = keys;
        _switches = switches;
        _landing = landing;
        _spellRules = spellRules;
        _boxes = boxes;
        _deeds = deeds;
        _random = random;
        _seams = seams;
    }

    // ordi1.cpp:8378-8424 `DisarmChance`: dexterity plus +25 for a thief, +20 for one with thief levels
    // and three per thief level, else +5 and two per level; +15 with the trait, ten per skill level
    // above the trap's. Clamped to 5..95.
    public int DisarmChance(int member, int level)
    {
        var character = _party[member];
        int classLevel = Characters.CharacterSheet.ClassLevel(character, Thief);
        // Example: a thief with dexterity 14 at thief level 4 gets 14 + 25 + 12 = 51. Levels count
        // only up to 10.
        int chance = character.ClassCode == Thief || classLevel > 0
            ? character.Abilities[Dexterity] + (character.ClassCode == Thief ? 25 : 20)
              + 3 * System.Math.Min(classLevel, MostLevels)
            : character.Abilities[Dexterity] + 5
              + 2 * System.Math.Min(Characters.CharacterSheet.ClassLevel(character, AnyRole), MostLevels);
        if (_sheet.TraitUsable(member, TrapTrait)) chance += 15;
        // Being below the trap's level costs chance: skill 2 against level 4 loses 20.
        chance += MostLevels * (character.SkillLevel(Characters.Skill.TrapsAndLocks) - level);
        const int Low = 5, High = 95;
        return chance < Low ? Low : chance > High ? High : chance;
    }

    // The inspection roll, `InspectChance`: 50 and three per thief level for a thief, else 15 and one
    // per level; +15 with the trait, ten per skill level above the trap's. Clamped to 10..90.
    public int InspectChance(int member, int level)
    {
        var character = _party[member];
        int classLevel = Characters.CharacterSheet.ClassLevel(character, Thief);
        int chance = character.ClassCode == Thief || classLevel > 0
            ? 50 + 3 * System.Math.Min(classLevel, MostLevels)
            : 15 + System.Math.Min(Characters.CharacterSheet.ClassLevel(character, AnyRole), MostLevels);
        if (_sheet.TraitUsable(member, TrapTrait)) chance += 15;
        chance += MostLevels * (character.SkillLevel(Characters.Skill.TrapsAndLocks) - level);
        const int Low = MostLevels, High = 90;
        return chance < Low ? Low : chance > High ? High : chance;
    }

    // ordi1.cpp:8505 `DisplayShutMessage` reading DETECT_TRAPS. Just the check; no side effects.
    public bool IsActive(int tag)
    {
        int index = First(tag);
        return index != NoTrap && _traps[index].State != Trap.Open;
    }

    // ordi1.cpp:8510-8587: roll the kind or, when there is none, maybe open the object and raise
    // a creature from it straight away.
    public void Decide(int member, int index, int tag)
    {
        var trap = _traps[index];
        // Decided only once. A repeated call keeps the kind already rolled.
        if (trap.State == Trap.Decided) return;
        trap.State = Trap.Decided;
        // Ratings, inspections and set-offs start over, so nothing from before the roll carries
        // into it.
        Array.Clear(trap.Ratings);                   // ordi1.cpp:8602
        trap.Kind = 0;
        trap.SetOffs = 0;
        trap.Inspected = 0;

        // AbsentChance is a percentage: at 30, three rolls in ten leave no trap at all.
        if (_random.Next(100) < trap.AbsentChance)
            trap.Kinds = 0;

        if (trap.Kinds != 0)
        {
            // Example: Kinds 0b1010 gives the set {1, 3}, each equally likely.
            var set = Enumerable.Range(0, Trap.KindCount).Where(k => (trap.Kinds & 1 << k) != 0).ToArray();
            if (set.Length > 0) trap.Kind = set[_random.Next(set.Length)];
            else trap.Kinds = 0;
            // A trap with a kind stays Decided and never raises a creature.
            return;
        }

        // Only with no kind: a creature comes out MonsterChance percent of the time, and only for
        // a positive MonsterType.
        if (_random.Next(100) >= trap.MonsterChance || trap.MonsterType <= 0) return;
        var prop = _objects[ObjectRef.Of(tag).Index];
        if (prop is null) return;

        // A creature coming out is lifted above the object.
        int propIndex = ObjectRef.Of(tag).Index;
        var place = prop.Place;
        // Only MonsterOut lifts the spot, by 140 on Y. MonsterOther starts at the object's own
        // place.
        if (trap.MonsterKind == MonsterOut)
        {
            var offset = place;
            offset.Y += MonsterLift;
            place = offset;
        }
        _seams.OpenAnimation(propIndex);             // ApplyAnimationToShut
        _seams.OpenSound(propIndex);                 // ANI_SHUT_OPEN_SEQ

        // When this returns 0 no creature was made, but the object is still opened and marked Open
        // below.
        int creature = _seams.ChestMonster(member, place, prop.Turn, trap.MonsterType);
        if (creature != 0)
        {
            _seams.ReadyChestMonster(creature,
                trap.MonsterKind == MonsterOther ? OtherSequence : OutSequence);
            if (trap.MonsterKind == MonsterOut)
            {
                _seams.AddExtension(propIndex, creature, MonsterExtension);
                _seams.UpdateChestMonster(propIndex);
            }
        }
        // Marked Open, so the caller's following state check stops any further handling.
        trap.State = Trap.Open;
    }

    // The one kind for a member (ordi1.cpp:7157-7209): his bit marks the try as spent; a roll that
    // wins records the kind, a failed one records nothing.
    public void Inspect(int member, int index)
    {
        var trap = _traps[index];
        // The bit is set even when the roll fails, so Examine inspects each member once only.
        trap.Inspected |= (short)(1 << member);
        trap.Ratings[member] = 0;
        if (trap.Kinds == 0) return;                 // this is not a trap: no rating line
        int spotted = trap.Kind;
        int chance = InspectChance(member, trap.Level);
        // A failed roll and a kind of 0 both record 0.
        if (_random.Next(100) >= chance || spotted <= 0) spotted = 0;
        trap.Ratings[member] = (byte)spotted;
    }

    // Opening the object (ordi1.cpp:6125): a treasure prop is filled from the trap's treasure record,
    // a switch prop is hit, an item is picked up.
    public void Open(int member, int tag, int index, int power)
    {
        int objectIndex = ObjectRef.Of(tag).Index;
        var prop = _objects[objectIndex];
        // A missing object returns early and leaves the state unchanged.
        if (prop is null) return;
        if (ObjectRef.Of(tag).IsProp)
        {
            if ((prop.PropFlags & TreasureProp) != 0)
                _boxes.FillChest(member, tag, _traps[index].TreasureRecord);
            else if ((prop.PropFlags & SwitchProp) != 0)
                _seams.HitSwitch(member, tag, power);
        }
        else if (ObjectRef.Of(tag).IsItem)
            _deeds.GetItem(member, objectIndex, 0);
        // Open even when the prop is neither treasure nor switch.
        _traps[index].State = Trap.Open;
    }

    // ordi1.cpp:8729-8766, the blow: the cry unless quiet, the line, the kind's effect, then maybe disarm.
    public void Blow(int member, int index, int tag, bool disarmAfter, bool quiet)
    {
        var trap = _traps[index];
        // With no kind nothing happens, and disarmAfter is not applied.
        if (trap.Kinds == 0 || trap.Kind == 0) return;
        int kind = trap.Kind;
        if (!quiet)
            _seams.Talk(member, BlownCry);
        _seams.Line(TrapLine.Blown, member, kind, false);
        Effect(member, kind, tag, trap.Level);
        if (disarmAfter)
        {
            trap.Kinds = 0;
            trap.Kind = 0;
        }
    }

    // A sprung kind's spell, cast from the object at the member; its power is the trap level (at
    // least 1), negated.
    public void Effect(int member, int kind, int tag, int level)
    {
        var prop = ObjectRef.Of(tag).IsItem || ObjectRef.Of(tag).IsProp
            ? _objects[ObjectRef.Of(tag).Index] : null;
        if (prop is null) return;
        // Negative power. A level of 0 or less counts as 1, and level 6 gives -6.
        int power = -(level < 1 ? 1 : level);
        if (kind is < 1 or > 13) return;
        var (effect, sound, spell) = TrapSpell(kind);
        if (kind == 2)
            spell = -power < 4 ? 93 : -power < 9 ? 98 : 102;   // :8525-8527
        Spell(effect, sound, spell, prop.Place, member, power);
    }

    private static (int Effect, int Sound, int Spell) TrapSpell(int kind) => kind switch
    {
        1 => (77, 59, 61),
        2 => (88, 605, 93),
        3 => (20, 66, 65),
        4 => (4, 11, 31),
        5 => (85, 64, 1012),
        6 => (11, 55, 99),
        7 => (92, 59, 83),
        8 => (24, 604, 43),
        9 => (84, 64, 1016),
        10 => (0, 11, 24),
        11 => (6, 12, 77),
        12 => (13, 13, 72),
        _ => (90, 62, 90)
    };

    // ordi1.cpp:8463-8501 `ApplyMagicEffect`: the one effect at the one member, aimed at his shoulder.
    public void Spell(int effect, int sound, int spell, Vec3 from, int member, int power)
    {
        // -1 means no target, so there is no sound and no spell.
        if (member == -1) return;
        var work = _table[member];
        var aim = work.Position;
        // Example: height 80 standing at Y 0 is aimed at Y 60.
        aim.Y = (float)(work.Height * 3d * 0.25 + work.Position.Y);   // the shoulder, 3.0 * height * .25

        if (sound != 0)
            _seams.Sound(sound, from);
        _seams.TrapSpell(effect, from, aim, member, power, _spellRules.ItemSpell(spell));
    }

    // ordi1.cpp:8610-8715 `PriseOpenMonsterChest`: the chance is 45 plus 20 per power point above the
    // trap's level, 0..95. A careful pry that succeeds disarms the trap; otherwise a rough pry always,
    // and a careful one one time in (power + 1), sets it off quietly. A successful pry opens the object.
    public void Pry(int member, int tag, int power, bool careful)
    {
        int index = First(tag);
        if (index == NoTrap || _traps[index].State == Trap.Open) return;
        if (_traps[index].State == Trap.Undecided)
            Decide(member, index, tag);
        // Deciding can open the object at once when a creature came out; after that there is
        // nothing left to pry.
        if (_traps[index].State == Trap.Open) return;

        var trap = _traps[index];
        // Example: power 2 on a level 3 trap gives 45. Power 5 on a level 1 trap gives 145, capped
        // at 95.
        int chance = 20 * (power + 1 - trap.Level) + 45;
        chance = chance < 0 ? 0 : chance > 95 ? 95 : chance;
        bool pried = _random.Next(100) < chance;

        if (careful && pried)
            trap.Kinds = 0;                          // unsprung and unsprung-able
        else if (!careful || _random.Next(power + 1) == 0)
            Blow(member, index, tag, false, true);   // ordi1.cpp:8684-8696

        // The line is shown after any blow, so the hurt comes before the result.
        _seams.Line(pried ? TrapLine.Pried : TrapLine.NotPried, member, tag, false);
        if (pried)
            Open(member, tag, index, -1);
    }

    // ordi1.cpp:7165-7254, InspectTrapStuff's main: returns the trap's kind and level for the object,
    // Busy when the member is doing something else or the object was opened, Unlocked when no trap is set.
    public int Examine(int member, int tag, int key, out int level)
    {
        level = 0;
        var work = _table[member];
        // Any Action above 1 counts as busy.
        if (work.Action > 1)
            return Busy;
        int index = First(tag);
        if (index == NoTrap || _traps[index].State == Trap.Open)
            return Unlocked;
        if (_traps[index].State == Trap.Undecided)
            Decide(member, index, tag);
        if (_traps[index].State == Trap.Open)
            return Unlocked;
        var trap = _traps[index];
        if (ObjectRef.Of(tag).IsProp)
        {
            var prop = _objects[ObjectRef.Of(tag).Index];
            if (prop is not null && (prop.PropFlags & SwitchProp) != 0
                && _keys.RightKey(member, tag, key, _switches, _ids))
                trap.Kinds = 0;                      // the right key springs it harmlessly
        }
        if (trap.Kinds == 0)
        {
            // Without a kind the object opens at once, and the result is Busy, not Unlocked.
            Open(member, tag, index, key);
            return Busy;
        }
        if (trap.SetOffs < 0)
        {
            _seams.Line(TrapLine.Jammed, member, 0, true);
            return Busy;
        }
        if ((trap.Inspected & 1 << member) == 0)
            Inspect(member, index);                  // ordi1.cpp:7222
        // Comes after the inspection, so the line shows this member's own rating.
        _seams.RateLine(member, tag);
        _seams.StartDisarming(member);
        level = trap.Level;
        return trap.Kind;
    }

    // ordi1.cpp:7816-7866 `DisarmTrap` + SuperviseDisarming (9568-9583).
    public int Disarm(int member, int tag, int practice)
    {
        // Disarming and setting off use the last trap on the object that is not open; Examine and
        // Pry use the first.
        int index = LastShut(tag);
        if (index == NoTrap) return ON;
        var trap = _traps[index];
        int kind = trap.Kind;
        // Kind was read first, so the line still names what was disarmed.
        trap.Kinds = 0;                              // ordi1.cpp:7849: switch the trap off
        if (practice > 0)
        {
            // Example: level 3 gives range 8, and the training amount is 8 to 15.
            int range = trap.Level + 5;
            _landing.Train(member, DisarmAbility, _random.Next(range) + range);
        }
        _seams.Talk(member, DisarmCry);
        _seams.Line(kind != 0 ? TrapLine.Disarmed : TrapLine.NoTrap, member, kind, false);
        Open(member, tag, index, -1);                // ordi1.cpp:7865
        return ON;
    }

    // ordi1.cpp:7381-7441 `SetOffTrap`: each setting-off makes a miss likelier; a missed or a
    // from-afar one opens the object.
    public int SetOff(int member, int tag, int flags)
    {
        int index = LastShut(tag);
        if (index == NoTrap) return ON;
        var trap = _traps[index];
        int kind = trap.Kind;
        trap.SetOffs++;
        bool quiet = (flags & FromAfar) != 0;
        // A miss needs a roll above Level + 1. At level 2 it needs at least five set-offs, and
        // each further one makes it likelier. From afar never misses.
        bool missed = !quiet && trap.NeverSprings == 0
            && _random.Next(trap.SetOffs) > trap.Level + 1;
        if (kind == 0)
        {
            if (missed)
                _seams.Line((flags & SpringsQuietly) != 0 ? TrapLine.Unsprung : TrapLine.Unspecified, member, 0, true);
            else if (quiet)
                _seams.Line(TrapLine.NothingQuiet, member, 0, true);
            else if (_random.Next(100) < 5 * trap.SetOffs)
            {
                trap.SetOffs = -1;
                _seams.Line(TrapLine.JammedNow, member, 0, true);
            }
            else
                _seams.Line((flags & SpringsQuietly) != 0 ? TrapLine.StillShutQuiet : TrapLine.StillShut, member, 0, true);
        }
        else
        {
            // A missed or from-afar blow also disarms the trap.
            Blow(member, index, tag, missed || quiet, false);
            if (quiet)
                _seams.Line(TrapLine.SprungFromAfar, member, tag, true);   // ordi1.cpp:7432
        }
        // Only a set-off that sprang normally leaves the object shut and returns OK.
        if (!missed && !quiet) return OK;
        Open(member, tag, index, -1);                // ordi1.cpp:7441
        return ON;
    }

    private const int ON = 1, OK = 0;

    // FindShutInsideObject: the first trap whose owning object is tag.
    private int First(int tag)
    {
        for (int i = 0; i < _traps.Count; ++i)
            if (_ids.Tag(_traps[i].ObjectId) == tag) return i;
        return NoTrap;
    }

    // FindTrapDisarmObject: the last trap on tag that is not open.
    private int LastShut(int tag)
    {
        int found = NoTrap;
        for (int i = 0; i < _traps.Count; ++i)
            if (_ids.Tag(_traps[i].ObjectId) == tag && _traps[i].State != Trap.Open)
                found = i;
        return found;
    }
}
