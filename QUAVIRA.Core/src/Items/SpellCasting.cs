using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Casting the current spell: a creature's pick from its own spell list, and the wind-up of a
/// member's or a creature's spell on its target, which pays the mana and queues the spell on the
/// casting animation. Spell numbers below 1000 are rows of the spell table; from 1000 up they are
/// the creatures' own powers, which cost nothing.
/// </summary>
public sealed class SpellCasting
{
    private const int NoSpell = -1;
    private const int NoTarget = -1;
    private const int MonsterSpells = 1000;
    private const int CastingAction = 3;
    private const int CastGagMessage = 200;
    private const int CastSoundKind = 8;
    private const int FizzleSound = 606;
    private const int RaiseTargeting = 5;
    private const int NotCastable = 8;
    private const float WaitScale = 0.0001f;

    private readonly CreatureTable table;
    private readonly IReadOnlyList<SpellFacts> spells;
    private readonly FightRules rules;
    private readonly AttackQueue queue;
    private readonly SpellRules spellRules;
    private readonly GameRandom random;
    private readonly IFightSeams seams;
    private readonly PortedDeedSeams deeds;

    /// <remarks>The party and the world's states are taken with the fight's other pieces; the
    /// mana the casting pays is reached through the spell rules.</remarks>
    public SpellCasting(CreatureTable table, Party party, IReadOnlyList<SpellFacts> spells,
        FightRules rules, AttackQueue queue, SpellRules spellRules, WorldStates states,
        GameRandom random, IFightSeams seams, PortedDeedSeams deeds)
    {
        this.table = table;
        this.spells = spells;
        this.rules = rules;
        this.queue = queue;
        this.spellRules = spellRules;
        this.random = random;
        this.seams = seams;
        this.deeds = deeds;
    }

    /// <summary>
    /// A creature's choice from the spells its type knows, tried in turn from a random one: the
    /// first it has the mana for, that can be cast, that suits its target (a raising spell only
    /// for a target already dead, any other only for a living one), and that its summoning cap
    /// still allows. Returns the spell's row, or -1 when none will do.
    /// </summary>
    public int ChooseSpell(int mon)
    {
        Creature c = table[mon];
        IReadOnlyList<byte> known = c.Type?.Spells ?? [];
        if (known.Count == 0 || c.Target == NoTarget) return NoSpell;
        bool deadTarget = table[c.Target].DeathState != DeathStates.Alive;
        int first = random.Next(known.Count);
        for (int i = 0; i < known.Count; i++)
        {
            int row = SpellRules.ItemSpellRow(spells, known[(first + i) % known.Count]);
            // An empty entry, 0, and an id missing from the table give no row.
            if (row == NoSpell) continue;
            SpellFacts facts = spells[row];
            if (facts.Targeting == NotCastable || (facts.Targeting == RaiseTargeting) != deadTarget) continue;
            if (spellRules.Mana(mon, facts.School) < facts.ManaCost) continue;
            if (spellRules.TestForSummoning(mon, row) == NoSpell) continue;
            return row;
        }
        return NoSpell;
    }

    /// <summary>
    /// Winds the caster's current spell up on a target (a creature, or an object's tag): a spoiled
    /// turn or a caster already busy does nothing. A table spell takes its mana from its school;
    /// short of it, or cast under water when the spell fizzles there, it fails with the attack
    /// wait and the failing sound. A spell that turns on its caster under water lands on the
    /// caster. Otherwise the caster takes the casting action with the spell's animation, the
    /// spell's cast time is added to the caster's next wait, and the spell is queued on the
    /// animation with the caster's casting sound.
    /// </summary>
    public void StartSpell(int caster, int target)
    {
        Creature c = table[caster];
        int spell = c.CurrentSpell;
        if (spell < 0 || (c.Action != 0 && c.Action != 1) || rules.Spoiled(caster, CastGagMessage)) return;

        rules.Animation = deeds.SpellAnimation(caster, deeds.CastAnimation(caster, spell));
        bool fails = false;
        if (spell < MonsterSpells)
        {
            SpellFacts facts = spells[spell];
            short mana = spellRules.Mana(caster, facts.School);
            if (mana < facts.ManaCost) fails = true;
            else spellRules.SetMana(caster, facts.School, (short)(mana - facts.ManaCost));
            if ((c.Flags2 & MoveFlags2.Submerged) != 0)
            {
                if ((facts.Flags & SpellFacts.TurnsOnCasterUnderWater) != 0) target = caster;
                else if ((facts.Flags & SpellFacts.FizzlesUnderWater) != 0) fails = true;
            }
            c.ExtraActionTime += facts.CastTimeMs;
        }

        c.ActionAnimation = (short)rules.Animation;
        if (fails)
        {
            // As a failed use: the wait and the failing sound, and no spell.
            c.Action = 12;
            c.ActionArg = 12;
            c.Gait = 0;
            uint time = (uint)X87.Chop(rules.ActionTimeOf(caster) * (rules.PhaseMultiplier * WaitScale));
            if (c.PhaseClock < time) c.PhaseClock = time;
            seams.Animations.PlayAnimation(caster, rules.Animation, seams.Animations.ReadyAnimation(caster, 47));
            queue.AddSound(caster, rules.Animation, target, FizzleSound);
            seams.Log.CastReport(caster, target, CastLine.Fizzled, spell);
            return;
        }

        c.Action = CastingAction;
        c.ActionArg = CastingAction;
        // For action 3, Gait carries the spell number.
        c.Gait = (short)spell;
        seams.Animations.PlayAnimation(caster, rules.Animation, seams.Animations.ReadyAnimation(caster, 47));
        int sound = seams.CreatureSound(caster, CastSoundKind);
        if (sound > 0) queue.AddSound(caster, rules.Animation, target, sound);
        deeds.CastSpell(spell, caster, target);
        seams.Log.CastReport(caster, target, CastLine.Cast, spell);
    }
}
