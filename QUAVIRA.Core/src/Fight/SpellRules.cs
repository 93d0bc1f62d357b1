using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Spell ids to rows, the summoning cap, and the heal, leech, mana drain, stone and slay effects,
/// with the caster's skill scaling the numbers.
/// </summary>
public sealed class SpellRules : IItemSpellIndex
{
    /// <summary>
    /// Means both "no row" and an empty conjured slot, which CountConjured skips.
    /// </summary>
    private const int NoSpell = -1;
    // spellid_to_spellrow's floor - everything below it is a character spell
    private const int MonsterSpells      = 1000;
    // a Heal asked for this much gets all the way to MaxHitPoints
    private const int FullHeal      = 10000;
    /// <summary>
    /// No caster holds more than six conjured creatures, whatever its level.
    /// </summary>
    private const int ConjureCap          = 6;
    /// <summary>
    /// At the cap a value comes out tripled: 25 * 20 / 10 + 25 = 75.
    /// </summary>
    private const int FocusMost   = 20;
    // resist_factor slots 4 and 5 - the caster spells own them
    private const int ResistStone = 5;
    private const int ResistSlay = 4;
    /// <summary>
    /// Petrify draws below this against the resisted threshold, so an unresisted unfocused chance
    /// of 100 lands 100 times in 125.
    /// </summary>
    private const int StoneDraw         = 125;
    /// <summary>
    /// Slay's draw is wider than its unfocused chance of 125, so even a one-hit-point target can
    /// get away.
    /// </summary>
    private const int SlayDraw       = 150;
    /// <summary>
    /// An hour in milliseconds, which Disable turns into phase clock.
    /// </summary>
    private const int StoneMs   = 3600000;
    /// <summary>
    /// Besides the blow itself, this is the percent divisor in DrainMana and the unfocused chance
    /// in Petrify.
    /// </summary>
    private const int SlayDamage      = 100;
    // the monster's hit points are cut to two before the blow
    private const int SlayHitPoints    = 2;
    // attacker_type's "nothing killed it" - a poison, the cliff, a PowerKill asked with no one
    private const int NoKind     = -1;
    /// <summary>
    /// With a phase multiplier of 1, the hour of stone comes to 3600000 * 0.0001 = 360 on the phase
    /// clock.
    /// </summary>
    private const float DisableScale = 0.0001f;

    // the schools of character magic, the same for everyone
    private const int Schools = 6;
    // schools below this are packed into a monster's afflictions, the rest sit in its mana tail
    private const int AiEvilMagicWords = 4;
    // targeting 5 is only the dead
    private const int RaiseTargeting = 5;

    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly FightRules _rules;
    private readonly SpecialAttacks _specials;
    private readonly BlowLanding _landing;
    private readonly CharacterSheet _sheet;
    private readonly FightFlags _flags;
    private readonly KillBook _killBook;
    private readonly FightSounds _sounds;
    private readonly GameRandom _random;
    private readonly IFightSeams _host;
    private readonly IFightDeedSeams _deeds;
    private readonly IFightSteps _steps;

    // the word_3f180 numbers 1019-1046 - the eleven creatures the spells pulled out of the air,
    // and the ones the cap counts against the caster
    private static ReadOnlySpan<short> Summonings =>
        new short[] { 1019, 1020, 1026, 1027, 1030, 1031, 1033, 1046, 1037, 1038, 1039 };

    public SpellRules(CreatureTable table, Party party, IReadOnlyList<SpellFacts> spells,
        FightRules rules, SpecialAttacks specials, BlowLanding landing, CharacterSheet sheet,
        FightFlags flags, KillBook book, FightSounds sounds, GameRandom random,
        IFightSeams seams, IFightDeedSeams deeds, IFightSteps steps)
    {
        _table = table;
        _party = party;
        _spells = spells;
        _rules = rules;
        _specials = specials;
        _landing = landing;
        _sheet = sheet;
        _flags = flags;
        _killBook = book;
        _sounds = sounds;
        _random = random;
        _host = seams;
        _deeds = deeds;
        _steps = steps;
    }

    // === spellrow ===

    public int ItemSpell(int id)
    {
        // Only a positive id that is not found is reported; zero and below mean no spell and pass
        // quietly.
        int row = ItemSpellRow(_spells, id);
        if (row == NoSpell && id > 0) _deeds.SpellNotFound(id);
        return row;
    }

    /// <summary>
    /// Ids from 1000 up are their own row and are never looked up; below that the first matching
    /// entry wins.
    /// </summary>
    public static int ItemSpellRow(IReadOnlyList<SpellFacts> spells, int id)
    {
        if (id <= 0) return NoSpell;
        if (id >= MonsterSpells) return id;
        for (int i = 0; i < spells.Count; i++)
            if (spells[i].Id == id) return i;
        return NoSpell;
    }

    // === good_bad_magic ===

    public int GoodBadMagic(int spell)
        => spell < MonsterSpells
            ? (spell >= 0 && spell < _spells.Count ? _spells[spell].Targeting : NoSpell)
            : 1;

    // === works_on_the_dead_only ===

    public bool WorksOnTheDead(int spell)
        => spell >= 0 && spell < _spells.Count && _spells[spell].Targeting == RaiseTargeting;

    // === test_for_summoning ===

    // Returns the spell, or -1 when it is a summoning and the caster already has as many
    // conjured creatures as its level allows.
    public int TestForSummoning(int mon, int spell)
    {
        // A spell that is not a summoning is never capped.
        if (!Summonings.Contains((short)spell)) return spell;
        // Level 10 allows 4, level 20 allows 6, and anything higher is held at 6.
        int cap = _table[mon].Type.Level / 5 + 2;
        if (cap > ConjureCap) cap = ConjureCap;
        return CountConjured(mon) >= cap ? NoSpell : spell;
    }

    // count_conjured - a slot only counts while its creature is still alive and still the caster's
    private int CountConjured(int mon)
    {
        int n = 0;
        foreach (short conjured in _flags.Conjured)
            if (conjured != NoSpell && _table[conjured].InUse != 0
                && _table[conjured].Afflictions[Affliction.Charmed] == mon + 1) n++;
        return n;
    }

    // === disable ===

    public void Disable(int mon, int ms)
    {
        // Puts the creature into its disable animation, standing still, for at least the given
        // time.
        var c = _table[mon];
        c.Action = (ushort)CreatureAction.Waiting;
        c.ActionArg = CreatureAction.Waiting;
        c.Gait = Gait.Default;
        c.ActionAnimation = (short)_host.Animations.ReadyAnimation(mon, 47);
        _host.Animations.PlayAnimation(mon, c.ActionAnimation, NoSpell, NoSpell, NoSpell);
        // Example: 3600000 ms at a phase multiplier of 2 keeps it 720.
        uint keep = (uint)X87.Chop(_rules.PhaseMultiplier * (double)DisableScale * ms);
        // A longer hold already running is kept; this only ever lengthens it.
        if (c.PhaseClock < keep) c.PhaseClock = keep;
    }

    // === heal ===

    // Mana restored by the last Heal call that healed anything.
    public int Healed { get; private set; }

    // Returns the line the caster should say - which is not the same for a player as it is for a
    // monster, and neither of them is when there is nobody there to be healed at all.
    public HealLine Heal(int mon, int amount, bool show)
    {
        // Trait 43 turns healing away unless PowerKill has raised VampireHeal for this one call.
        if (mon == NoKind || _table[mon].InUse == 0 || _table[mon].DeathState != 0
            || (_sheet.HasTrait(mon, 43) && !_flags.VampireHeal))
        {
            return show ? HealLine.CannotHeal : HealLine.None;
        }
        var c = _table[mon];
        // A full heal asks for exactly the missing hit points, so the clamp below never cuts it.
        if (amount == FullHeal) amount = c.MaxHitPoints - c.HitPoints;
        // disease halves the healing on average, otherwise trait 50 doubles it
        if (c.Afflictions[Affliction.Diseased] != 0) amount = _random.Next(amount / 2) + amount / 4;
        else if (_sheet.TraitUsable(mon, 50)) amount += amount;
        // Hit points never pass MaxHitPoints; a creature already full gets 0.
        if (c.HitPoints + amount > c.MaxHitPoints) amount = c.MaxHitPoints - c.HitPoints;
        c.HitPoints += (short)amount;
        // Holds hit points added, and is set on every call that gets past the guards, zero
        // included.
        Healed = amount;
        HealLine line = _sheet.HasTrait(mon, 43) ? HealLine.VampireHealed : HealLine.Healed;
        // A party member's panel copy is kept level with the creature and marked for redraw.
        if (mon < 6) { c.MemberHitPoints = c.HitPoints; _killBook.PanelStale[mon] = true; }
        _host.StateTold(mon);
        _deeds.ArrowsDropped(mon);
        return line;
    }

    // === power_kill ===

    // The killer gets a slice of the victim's hit points back as healing if it has the trait.
    public void PowerKill(int killer, int victim)
    {
        // Only a living party member in slots 0 to 5 can leech.
        if (killer < 0 || killer >= 6 || _table[killer].InUse == 0
            || _table[killer].DeathState != 0) return;
        int leech = 0;
        if (_sheet.TraitUsable(killer, 36))
        {
            short m = _table[victim].MaxHitPoints;
            // A victim of 80 max hit points gives a floor of 10, and the leech starts there.
            int floor = m / 8;
            leech = _random.Next(floor) + floor;
            // Small victims, with floors under 4, draw from 1 up to their whole max instead.
            if (leech < 4) leech = _random.Next(m) + 1;
        }
        if (leech == 0) return;
        // Raised only around this call, so a trait-43 killer can take the leech while other
        // healing is still refused.
        _flags.VampireHeal = true;
        Heal(killer, leech, false);
        _flags.VampireHeal = false;
    }

    // === drain_mana ===

    public void DrainMana(int mon, int percent)
    {
        for (int school = 0; school < Schools; school++)
        {
            short mana = Mana(mon, school);
            // Empty or negative schools are left as they are.
            if (mana <= 0) continue;
            // Mana 30 at 50 percent takes 15, plus 0 or 1 from the draw.
            int taken = mana * percent / SlayDamage + _random.Next(2);
            if (taken < 0) taken = 0;
            int left = mana - taken;
            // Never pushed below zero.
            SetMana(mon, school, (short)(left < 0 ? 0 : left));
        }
    }

    // the character half keeps its mana on the party; the monster half keeps its first schools
    // packed two to a word in afflictions[], the rest in its mana tail.
    public short Mana(int mon, int school)
    {
        // Party members are slots 0 to 5.
        if (mon < 6) return _party[mon].Mana[school];
        var c = _table[mon];
        return school >= AiEvilMagicWords
            ? c.ManaTail[school - AiEvilMagicWords]
            : (short)(c.Afflictions[Affliction.ManaLow + school / 2] >> 16 * (school & 1));
    }
    public void SetMana(int mon, int school, short value)
    {
        if (mon < 6) { _party[mon].Mana[school] = value; return; }
        var c = _table[mon];
        if (school >= AiEvilMagicWords) c.ManaTail[school - AiEvilMagicWords] = value;
        else
        {
            // Odd schools sit in the high 16 bits.
            int shift = 16 * (school & 1);
            ref int word = ref c.Afflictions[Affliction.ManaLow + school / 2];
            // Only this school's half is replaced; the ushort cast keeps a negative value's sign
            // bits out of its pair.
            word = word & ~(0xFFFF << shift) | (ushort)value << shift;
        }
    }

    // === petrify ===

    // Stone for an hour of phase time. `false` means the spell could not touch the target at all;
    // `true` that it was thrown, whether or not it was resisted.
    public bool Petrify(int mon, int by, bool focused)
    {
        // False only when the target is absent, empty, already down or invulnerable.
        if (mon == NoKind || _table[mon].InUse == 0 || _table[mon].DeathState != 0
            || _landing.Invulnerable(mon, 0)) return false;
        // A focused caster whose skill adds nothing gets 25 + 75 = 100, the same as unfocused.
        int chance = focused ? Focus(by, 25) + 75 : SlayDamage;
        int threshold = _specials.Resist(mon, ResistStone, chance, by);
        // Resisted still counts as thrown.
        if (_random.Next(StoneDraw) >= threshold) return true;
        // State 1 is what Slay still accepts, since it only turns away 3 and above.
        _table[mon].DeathState = 1;
        if (mon < 6) { _killBook.PanelStale[mon] = true; _party[mon].Petrified = 1; }
        Disable(mon, StoneMs);
        _host.StateTold(mon);
        return true;
    }

    // === slay_creature ===

    // The first line is what comes back for the caster, the second what is said about the
    // struck monster when the spell was not focused.

    public (SlayLine Slain, SlayLine Struck) Slay(int mon, int by, bool focused)
    {
        if (mon == NoKind || _table[mon].InUse == 0 || _table[mon].DeathState >= 3
            || _landing.Invulnerable(mon, 0)) return (SlayLine.None, SlayLine.None);
        // Tougher targets are harder to slay: unfocused on 40 hit points leaves 125 - 40 = 85
        // against a draw of 150.
        int chance = focused ? Focus(by, 25) + SlayDamage : StoneDraw;
        chance -= _table[mon].HitPoints;
        // Zero or less becomes 0 before it goes to Resist.
        if (chance < 1) chance = 0;
        int threshold = _specials.Resist(mon, ResistSlay, chance, by);
        if (_random.Next(SlayDraw) >= threshold)
            return focused ? (SlayLine.Resisted, SlayLine.None) : (SlayLine.None, SlayLine.None);
        var c = _table[mon];
        // With hit points held to two, the blow of 100 kills whatever the damage does not take
        // off.
        if (c.HitPoints > SlayHitPoints) c.HitPoints = SlayHitPoints;
        int sound = _sounds.Hit[_random.Next(10)];
        _steps.Hurt(mon, SlayDamage, by, sound, NoKind);
        // Read after Hurt, so it tells whether the blow killed.
        SlayLine line = c.DeathState >= 3 ? SlayLine.Died : SlayLine.Struck;
        return focused
            ? (line, SlayLine.None)
            : (SlayLine.Struck, line);
    }

    // === adjust_spell ===

    // What a spell's value is worth behind its caster - each level of skill past the first adds a
    // tenth. A party member's skill is its sorcery, a monster's its level over five; a negative
    // caster is a magic trap, whose skill is its own number turned positive.
    public int Focus(int mon, int value)
    {
        int skill;
        if (mon < 0) skill = -mon;
        else
        {
            // An absent or downed caster adds nothing.
            if (_table[mon].InUse == 0 || _table[mon].DeathState != 0) return value;
            if (mon < 6)
            {
                skill = _party[mon].SkillLevel(Skill.Sorcery);
                if (_sheet.HasTrait(mon, 59)) skill += 2;
            }
            else skill = _table[mon].Type is { } t ? t.Level / 5 : 0;
        }
        // The first level adds nothing, so a skill of 1 leaves the value as it is.
        skill--;
        if (skill < 1) return value;
        if (skill > FocusMost) skill = FocusMost;
        // Skill 5 gives 4 tenths: 25 * 4 / 10 + 25 = 35.
        return value * skill / 10 + value;
    }
}
