/*
 * Applies spell results to creatures in the shared creature table, where indices below 6 are party
 * members and higher ones are other creatures. Single-target calls measure the distance to the
 * spell's point and weaken the effect linearly between the full-strength reach and the outer
 * reach. Area calls walk the linked list that TargetSearch.InRadius starts and NextInRadius
 * continues. Damage and durations pass through the caster's and target's traits and then the
 * victim's resistance before Hurt or an affliction is applied. Hits also push the victim, log
 * message lines, mark who hurt whom and make struck NPCs turn on a party caster.
 */
using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;

namespace QUAVIRA.Core.Fight;

public sealed class SpellEffects
{
    private CreatureTable creatures;

    private World.ObjectWorld world;

    private QUAVIRA.Core.Characters.Party party;

    private Walking.TargetSearch targets;

    private SpellWorld spellWorld;

    private SpellRules spellRules;

    private SpecialAttacks specials;

    private BlowLanding landing;

    private Damage damage;

    private QUAVIRA.Core.Characters.CharacterSheet sheet;

    private CreatureDecisions decisions;

    private Enchantments enchantments;

    private KillBook book;

    private FightSounds sounds;

    private GameRandom random;

    private IFightSeams seams;

    private IFightSteps steps;

    private IFightDeedSeams deeds;

    private ISpellWorldSeams effects;

    private ISpellHelperSeams helpers;

    private const int NoEffect = -1;

    private const int Schools = 6;

    /// <summary>
    /// Height given for the spell point when MeanRadialDistance measures how far a target is from
    /// it.
    /// </summary>
    private const float ProbeHeight = 16f;

    /// <summary>
    /// Knockback scale at full strength; the falloff zone shrinks it linearly toward zero at the
    /// outer edge.
    /// </summary>
    private const float BlastScale = 4096f;

    /// <summary>
    /// Subtracted from the push direction's Y before normalizing, so every push gains 768 units of
    /// lift.
    /// </summary>
    private const float BlastRise = -768f;

    private const double BlastFloor = 0.1;

    /// <summary>
    /// Blast speed loses scale*0.1*mass*MassDrag, i.e. 0.2% of the scale per unit of mass; at or
    /// below BlastFloor no push happens.
    /// </summary>
    private const double MassDrag = 0.02;

    /// <summary>
    /// Share of the speed removed in proportion to the upward part of the normalized push
    /// direction.
    /// </summary>
    private const double RiseDrag = 0.9;

    private const int AreaSound = 14;

    /// <summary>
    /// SafeMode values above this spare party members from spells cast by a party member.
    /// </summary>
    private const int SafeModeSparesParty = 2;

    private const int HardArmor = 8;

    private const int FadeIn = -1;

    private const int FadePeriod = 500;

    private const byte LightDimmedBit = 8;

    private const short EnchantHiding = 3;

    private const short EnchantShadow = 4;

    /// <summary>
    /// Message line numbers carried by SpellReport for each outcome.
    /// </summary>
    private const int LineResisted = 8;

    private const int LineDamaged = 9;

    private const int LineUnhurt = 10;

    private const int LineAfflictionResisted = 11;

    private const int LinePoisoned = 71;

    private const int LineAreaResisted = 12;

    private const int LineManaDrained = 165;

    private const int LineAsleep = 20;

    private const int LineParalyzed = 21;

    private const int LineFrightened = 22;

    private const int LineSilenced = 23;

    private const int LineBlinded = 24;

    private const int LineInsane = 25;

    private const int LineNauseous = 196;

    private const int LineDiseased = 197;

    private const int LineCursed = 152;

    private const int LinePartyEnchant4 = 26;

    private const int LinePartyEnchant16 = 135;

    /// <summary>
    /// Codes picked from when a caller passes -1 as the affliction; one entry is chosen with
    /// random.Next over the pool length.
    /// </summary>
    private static ReadOnlySpan<int> RandomAfflictions => (ReadOnlySpan<int>)new int[7] { 0, 3, 1, 2, 4, 5, 9 };

    public SpellEffects(CreatureTable table, World.ObjectWorld world, QUAVIRA.Core.Characters.Party party, Walking.TargetSearch targets, SpellWorld spellWorld, SpellRules spellRules, SpecialAttacks specials, BlowLanding landing, Damage damage, QUAVIRA.Core.Characters.CharacterSheet sheet, CreatureDecisions decisions, Enchantments enchantments, KillBook book, FightSounds sounds, GameRandom random, IFightSeams seams, IFightSteps steps, IFightDeedSeams deeds, ISpellWorldSeams effects, ISpellHelperSeams helpers)
    {
        creatures = table;
        this.world = world;
        this.party = party;
        this.targets = targets;
        this.spellWorld = spellWorld;
        this.spellRules = spellRules;
        this.specials = specials;
        this.landing = landing;
        this.damage = damage;
        this.sheet = sheet;
        this.decisions = decisions;
        this.enchantments = enchantments;
        this.book = book;
        this.sounds = sounds;
        this.random = random;
        this.seams = seams;
        this.steps = steps;
        this.deeds = deeds;
        this.effects = effects;
        this.helpers = helpers;
    }

    /// <summary>
    /// Damages one target from a spell landing at place. The sound plays before any check, so it is
    /// heard even when there is no valid target or the target is out of reach.
    /// </summary>
    public void Strike(int target, int amount, int caster, Vec3 place, int reach, int fullReach, int sound, int resistance)
    {
        if (sound != 0)
        {
            helpers.SoundAt(sound, place);
        }
        if (target == -1 || creatures[target].InUse == 0)
        {
            return;
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[target];
        // Truncated distance from the spell point; a target farther than reach is left untouched.
        float distance = (float)X87.Truncate(Walking.TargetSearch.MeanRadialDistance(creature.Position, creature.Height, place, ProbeHeight));
        if (X87.Below(reach, distance))
        {
            return;
        }
        amount = CasterBoost(caster, amount);
        if (target < 6)
        {
            // Only party targets get the trait adjustments of TargetWards; the caster boost
            // applies to every target.
            amount = TargetWards(target, amount);
        }
        float scale = BlastScale;
        float span = reach - fullReach;
        // Falloff applies only when reach exceeds fullReach and the target is past fullReach.
        // Example: reach 100, fullReach 40, distance 70, amount 30 gives span 60, amount
        // 30*(60-30)/60 = 15 and scale (100-70)*4096/100 = 1228.8.
        if (X87.Below(0.0, span) && X87.Above(distance, (float)fullReach))
        {
            amount = Lessened(amount, span, distance, fullReach);
            if (reach > 0)
            {
                scale = (float)(((double)reach - (double)distance) * scale / (double)reach);
            }
        }
        // Provoke runs whenever damage is attempted, even if Hit then finds it fully resisted.
        if (amount > 0 && creature.HitPoints > 0)
        {
            var report = Hit(target, caster, place, amount, resistance, scale);
            Provoke(target, caster);
            Send(report);
        }
    }

    /// <summary>
    /// Rolls damage separately for each creature in the radius and applies the same boosts, wards
    /// and falloff as Strike, using each creature's RadiusDistance instead of a measured distance.
    /// </summary>
    public void Burst(int caster, int target, Vec3 place, float radius, float fullRadius, Dice dice, int undeadOnly, int resistance, int effect)
    {
        float span = (float)((double)radius - (double)fullRadius);
        helpers.SoundAt(AreaSound, place);
        
        for (int next = targets.InRadius(place, radius); next != -1; next = creatures[next].NextInRadius)
        {
            QUAVIRA.Core.Physics.Creature creature = creatures[next];
            if (SparedBySafeMode(caster, next) || creature.InUse == 0) continue;
            // With undeadOnly set to 1, party members and creatures whose type class is neither 2
            // nor 3 are skipped.
            if (undeadOnly == 1 && (next < 6 || creature.Type?.Class != 2 && creature.Type?.Class != 3))
            {
                continue;
            }
            int amount = damage.Roll(dice);
            if (effect != -1)
            {
                // Any effect other than -1 lets the caster's Focus scale the roll.
                amount = spellRules.Focus(caster, amount);
            }
            amount = CasterBoost(caster, amount);
            if (next < 6)
            {
                amount = TargetWards(next, amount);
            }
            float scale = BlastScale;
            if (X87.Below(0.0, span) && X87.Above(creature.RadiusDistance, fullRadius))
            {
                amount = Lessened(amount, span, creature.RadiusDistance, fullRadius);
                if (X87.Below(0.0, radius))
                {
                    scale = (float)(((double)radius - (double)creature.RadiusDistance) * scale / (double)radius);
                }
            }
            if (amount > 0 && creature.HitPoints > 0)
            {
                Send(Hit(next, caster, place, amount, resistance, scale));
            }
        }
        // Provoke runs once for the given target after the whole area is processed, not for each
        // creature hit.
        Provoke(target, caster);
    }

    /// <summary>
    /// Applies resistance, then Hurt, then knockback, and returns the message to log with a flag
    /// for the extra Effect line; it logs nothing itself, so callers pass the result to Send.
    /// </summary>
    private (SpellReport Lines, bool Factual) Hit(int victim, int caster, Vec3 place, int amount, int resistance, float scale)
    {
        QUAVIRA.Core.Physics.Creature creature = creatures[victim];
        amount = specials.Resist(victim, resistance, amount, caster);
        int line = LineResisted;
        bool factual = false;
        if (amount > 0)
        {
            // An armor class of at least HardArmor widens the random pick bound over MagicHit from
            // 4 to 5.
            int sound = sounds.MagicHit[random.Next(creature.ArmorClass >= HardArmor ? 5 : 4)];
            bool hurt = steps.Hurt(victim, amount, caster, sound, resistance);
            // Read right after Hurt so it reflects this hit; when true Send adds an Effect line
            // for the victim.
            factual = steps.HurtWroteLine();
            if (hurt)
            {
                // Knockback happens only when Hurt reports damage, with the direction taken
                // between the spell point and the victim's collision base.
                Blast(victim, VectorMath.Delta(place, world.CreatureObjects[victim].CollisionBase), scale);
                line = LineDamaged;
            }
            else
            {
                line = LineUnhurt;
            }
        }
        // The amount is reported only with the damaged line; resisted and unhurt lines carry 0.
        return (new SpellReport(SpellLineKind.Text, line, victim, (line == LineDamaged) ? amount : 0), factual);
    }

    /// <summary>
    /// Logs the text line, then the optional Effect line, then flushes messages so each hit shows
    /// before the next is processed.
    /// </summary>
    private void Send((SpellReport Lines, bool Factual) lines)
    {
        effects.Log.Report(in lines.Lines);
        if (lines.Factual)
        {
            effects.Log.Report(new SpellReport(SpellLineKind.Effect, 0, lines.Lines.Mon));
        }
        effects.Log.ShowMessages();
    }

    /// <summary>
    /// Queues a knockback impulse. Example: scale 4096 and mass 100 give speed 4096 - 4096*0.1*2 =
    /// 3276.8; at mass 500 the speed reaches 0, below BlastFloor, so nothing happens.
    /// </summary>
    public void Blast(int mon, Vec3 direction, float scale)
    {
        QUAVIRA.Core.Physics.Creature creature = creatures[mon];
        int mass = ((mon < 6) ? creature.MemberMass : creature.Type.Mass);
        double speed = (double)scale - (double)scale * 0.1 * ((double)mass * MassDrag);
        // A pending impulse is never overwritten by a later blast.
        if (X87.Above(speed, BlastFloor) && (creature.Flags & MoveFlags.Impulse) == 0)
        {
            float finalSpeed = (float)speed;
            creature.ImpulseDirection = QUAVIRA.Core.Collision.VectorMath.Normalized(new Vec3(direction.X, (float)((double)direction.Y - BlastRise), direction.Z));
            if (X87.Below(0.0, creature.ImpulseDirection.Y))
            {
                // Upward pushes lose speed; a direction with normalized Y of 0.5 keeps 1 - 0.45 =
                // 55% of it.
                finalSpeed = (float)(speed - (double)creature.ImpulseDirection.Y * (speed * RiseDrag));
            }
            creature.ImpulseSpeed = finalSpeed;
            creature.Flags |= MoveFlags.Impulse;
        }
    }

    /// <summary>
    /// Applies an affliction code to a living, non-invulnerable creature for ms milliseconds, logs
    /// the matching line, records the attacker and tells listeners the state changed.
    /// </summary>
    public void Afflict(int mon, int by, int affliction, int ms)
    {
        if (mon == -1)
        {
            return;
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[mon];
        if (creature.HitPoints <= 0 || creature.DeathState == 1 || landing.Invulnerable(mon, 0))
        {
            return;
        }
        int line = 0;
        switch (affliction)
        {
            case -3:
                // Code -3 treats ms as the amount of mana to drain rather than a duration.
                spellRules.DrainMana(mon, ms);
                line = LineManaDrained;
                break;
            case 0:
                // Most codes add ms to any time already left, so repeated casts stack.
                decisions.SetAffliction(mon, 0, creature.Afflictions[0] + ms);
                line = LineAsleep;
                // Sleep and paralysis also call Disable for the same duration.
                spellRules.Disable(mon, ms);
                break;
            case 3:
                decisions.SetAffliction(mon, 3, creature.Afflictions[3] + ms);
                line = LineParalyzed;
                spellRules.Disable(mon, ms);
                break;
            case 1:
            case 2:
            case 4:
            case 9:
                decisions.SetAffliction(mon, affliction, creature.Afflictions[affliction] + ms);
                line = affliction switch
                {
                    1 => LineFrightened,
                    2 => LineSilenced,
                    4 => LineBlinded,
                    _ => LineNauseous,
                };
                break;
            case 5:
                decisions.SetAffliction(mon, 5, creature.Afflictions[5] + ms);
                line = LineInsane;
                // An insane party member loses its current target, except in multiplayer.
                if (mon < 6 && !book.MultiPlayer)
                {
                    decisions.SetTarget(mon, -1, 0);
                }
                break;
            case 10:
            case 12:
                // Codes 10 and 12 do not stack: only a longer duration replaces the stored one,
                // compared as unsigned values, and party members get the same value in
                // MemberAfflictions.
                if ((uint)ms > (uint)creature.Afflictions[affliction])
                {
                    creature.Afflictions[affliction] = ms;
                    if (mon < 6)
                    {
                        creature.MemberAfflictions[affliction] = ms;
                    }
                }
                line = ((affliction == 10) ? LineDiseased : LineCursed);
                break;
        }
        if (line != 0)
        {
            effects.Log.Report(new SpellReport(SpellLineKind.Text, line, mon));
        }
        // Noticed and StateTold run for every code that passes the checks above, including
        // unrecognised ones that log nothing.
        Noticed(mon, by);
        seams.StateTold(mon);
    }

    /// <summary>
    /// Single-target affliction with the same reach test and falloff as Strike, but ms is the
    /// duration being scaled rather than damage.
    /// </summary>
    public void Affliction(int target, int affliction, int ms, int caster, Vec3 place, int reach, int fullReach, int resistance)
    {
        if (target == -1 || creatures[target].InUse == 0)
        {
            return;
        }
        if (affliction == -1)
        {
            ReadOnlySpan<int> randomAfflictions = RandomAfflictions;
            affliction = randomAfflictions[random.Next(RandomAfflictions.Length)];
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[target];
        float distance = (float)X87.Truncate(Walking.TargetSearch.MeanRadialDistance(creature.Position, creature.Height, place, ProbeHeight));
        if (X87.Below(reach, distance))
        {
            return;
        }
        // Only the resistance ward applies to durations, and it applies to any target, unlike the
        // party-only TargetWards in Strike.
        ms = ResistanceWard(target, CasterBoost(caster, ms));
        float span = reach - fullReach;
        if (X87.Below(0.0, span) && X87.Above(distance, (float)fullReach))
        {
            ms = Lessened(ms, span, distance, fullReach);
        }
        if (ms > 0 && creature.HitPoints > 0)
        {
            int resisted = specials.Resist(target, resistance, ms, caster);
            // A fully resisted affliction logs a line but still provokes the target below.
            if (resisted <= 0)
            {
                effects.Log.Report(new SpellReport(SpellLineKind.Text, LineAfflictionResisted, target));
            }
            else
            {
                Afflict(target, caster, affliction, resisted);
            }
            Provoke(target, caster);
        }
    }

    /// <summary>
    /// Afflicts each creature in the radius except the caster. Flags bit 0 spares creatures on the
    /// caster's side, bit 1 skips Focus, and each victim gets its own duration roll.
    /// </summary>
    public void AreaAffliction(int caster, int target, Vec3 place, float radius, float fullRadius, int affliction, Dice seconds, int resistance, int flags)
    {
        float span = (float)((double)radius - (double)fullRadius);
        
        for (int next = targets.InRadius(place, radius); next != -1; next = creatures[next].NextInRadius)
        {
            if (next == caster)
            {
                continue;
            }
            int side = Side(caster, next);
            // Side 0 is always affected. Side 1 or 2 is affected only when flags bit 0 is clear,
            // and side 1 is also spared when SafeMode is above SafeModeSparesParty.
            if (side == 0 || ((side != 1 || spellWorld.SafeMode <= SafeModeSparesParty) && (flags & 1) == 0))
            {
                // The dice roll is in seconds and is converted to milliseconds.
                int ms = damage.Roll(seconds) * 1000;
                if ((flags & 2) == 0)
                {
                    ms = spellRules.Focus(caster, ms);
                }
                ms = ResistanceWard(next, CasterBoost(caster, ms));
                QUAVIRA.Core.Physics.Creature creature = creatures[next];
                if (X87.Below(0.0, span) && X87.Above(creature.RadiusDistance, fullRadius))
                {
                    ms = Lessened(ms, span, creature.RadiusDistance, fullRadius);
                }
                if (ms <= 0 || creature.HitPoints <= 0)
                {
                    continue;
                }
                ms = specials.Resist(next, resistance, ms, caster);
                if (ms <= 0)
                {
                    effects.Log.Report(new SpellReport(SpellLineKind.Text, LineAreaResisted, next));
                    continue;
                }
                int kind = affliction;
                if (kind == -1)
                {
                    ReadOnlySpan<int> randomAfflictions = RandomAfflictions;
                    kind = randomAfflictions[random.Next(RandomAfflictions.Length)];
                }
                else if (kind == -2)
                {
                    // Code -2 applies code 1 and then code 3, each with the same duration.
                    Afflict(next, caster, 1, ms);
                    kind = 3;
                }
                Afflict(next, caster, kind, ms);
            }
        }
        Provoke(target, caster);
    }

    /// <summary>
    /// Returns 1 when m is a party member on the caster's side, 2 when m is a non-party creature on
    /// the caster's side, and 0 otherwise. Affliction slot 6 on the caster flips which side it
    /// counts as, and slot 5 turns a same-kind pairing into 0. Negative casters always give 0.
    /// </summary>
    private int Side(int caster, int m)
    {
        QUAVIRA.Core.Physics.Creature creature;
        if (caster >= 0 && caster < 6)
        {
            creature = creatures[caster];
            if (m < 6)
            {
                if (creature.Afflictions[6] == 0 && creature.Afflictions[5] == 0)
                {
                    return 1;
                }
                return 0;
            }
            if (creature.Afflictions[6] != 0)
            {
                return 2;
            }
            return 0;
        }
        if (caster < 6)
        {
            return 0;
        }
        creature = creatures[caster];
        if (m >= 6)
        {
            if (creature.Afflictions[6] == 0 && creature.Afflictions[5] == 0)
            {
                return 2;
            }
            return 0;
        }
        if (creature.Afflictions[6] == 0)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Tries to slay every living creature in the radius, skipping party members spared by SafeMode
    /// and types of class 2, 3 or 6.
    /// </summary>
    public void AreaDeath(int caster, int target, Vec3 place, float radius)
    {
        helpers.SoundAt(AreaSound, place);
        
        for (int next = targets.InRadius(place, radius); next != -1; next = creatures[next].NextInRadius)
        {
            QUAVIRA.Core.Physics.Creature creature = creatures[next];
            if (SparedBySafeMode(caster, next) || (creature.Type?.Class == 2 || creature.Type?.Class == 3 || creature.Type?.Class == 6)) continue;
            if (creature.DeathState == 0)
            {
                // Slay decides success with focus applied; a zero line means there is nothing to
                // log, but messages are still flushed for every creature tried.
                SlayLine line = spellRules.Slay(next, caster, focused: true).Slain;
                if (line != 0)
                {
                    effects.Log.Report(new SpellReport(SpellLineKind.Slay, (int)line, next));
                }
                effects.Log.ShowMessages();
            }
        }
        Provoke(target, caster);
    }

    /// <summary>
    /// Poisons a living target; unlike the other single-target spells it has no reach or falloff,
    /// and strength and unit go straight to SpecialAttacks.Poison.
    /// </summary>
    public void Poison(int target, int caster, int strength, int unit)
    {
        if (target == -1 || creatures[target].InUse == 0 || creatures[target].HitPoints <= 0)
        {
            return;
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[target];
        // Invulnerability, a dying target or a failed poison roll all log the same resisted line
        // and skip Provoke.
        if (landing.Invulnerable(target, 0) || creature.DeathState == 1 || !specials.Poison(target, caster, strength, unit))
        {
            effects.Log.Report(new SpellReport(SpellLineKind.Text, LineAfflictionResisted, target));
            return;
        }
        effects.Log.Report(new SpellReport(SpellLineKind.Text, LinePoisoned, target));
        Noticed(target, caster);
        seams.StateTold(target);
        Provoke(target, caster);
    }

    /// <summary>
    /// Clears an affliction on a creature that is not dead or dying. Each cure code maps to the
    /// slot that must be set and the line to log; unknown codes and clear slots return silently
    /// without logging.
    /// </summary>
    public void Cure(int mon, int cure)
    {
        if (mon == -1 || creatures[mon].InUse == 0 || creatures[mon].DeathState != 0)
        {
            return;
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[mon];
        var (slot, line) = cure switch
        {
            1 => (4, 122),
            2 => (5, 124),
            3 => (6, 17),
            4 => (9, 128),
            5 => (10, 129),
            6 => (2, 132),
            7 => (1, 133),
            8 => (13, 149),
            9 => (12, 151),
            _ => (-1, 0),
        };
        if (slot < 0 || creature.Afflictions[slot] == 0)
        {
            return;
        }
        // Codes 3 and 5 clear a group of slots once their primary slot is set. Example: cure 5
        // with slot 10 set clears slots 9 and 10, but if only slot 9 is set nothing happens.
        ReadOnlySpan<int> slots = cure switch
        {
            3 => (ReadOnlySpan<int>)new int[3] { 6, 7, 8 },
            5 => (ReadOnlySpan<int>)new int[2] { 9, 10 },
            _ => new ReadOnlySpan<int>(in slot),
        };
        for (int i = 0; i < slots.Length; i++)
        {
            int cured = slots[i];
            creature.Afflictions[cured] = 0;
            if (mon < 6)
            {
                creature.MemberAfflictions[cured] = 0;
            }
        }
        seams.StateTold(mon);
        effects.Log.Report(new SpellReport(SpellLineKind.Text, line, mon));
    }

    /// <summary>
    /// Applies a beneficial effect to every living creature in the radius on the caster's side,
    /// cured or enchanted one at a time.
    /// </summary>
    public void PartyEffect(int caster, Vec3 place, float radius, int kind)
    {
        
        for (int next = targets.InRadius(place, radius); next != -1; next = creatures[next].NextInRadius)
        {
            // Party membership of the target must match the caster's; a negative caster counts as
            // non-party.
            if ((caster >= 0 && caster < 6) != (next < 6) || creatures[next].InUse == 0 || creatures[next].DeathState != 0)
            {
                continue;
            }
            switch (kind)
            {
                case 0:
                    enchantments.Add(next, 1, 1, spellRules.Focus(caster, 300000));
                    Cure(next, 7);
                    break;
                case 1:
                    {
                        int amount = spellRules.Focus(caster, damage.Roll(new Dice(2, 8, 2)));
                        if (sheet.TraitUsable(caster, 32))
                        {
                            // Trait 32 adds a quarter plus random.Next(quarter); an amount of 12
                            // becomes 15 plus up to the draw over 3.
                            amount += amount / 4 + random.Next(amount / 4);
                        }
                        HealLine healLine = spellRules.Heal(next, amount, true);
                        if (healLine != 0)
                        {
                            // CannotHeal is reported with 0; any other line carries the amount
                            // spellRules.Healed recorded.
                            effects.Log.Report(new SpellReport(SpellLineKind.Heal, (int)healLine, next, (healLine == HealLine.CannotHeal) ? 0 : spellRules.Healed));
                        }
                        break;
                    }
                case 2:
                    enchantments.Add(next, 8, 1, spellRules.Focus(caster, 300000));
                    break;
                case 3:
                    helpers.RefreshAir(next);
                    if (next < 6)
                    {
                        book.PanelStale[next] = true;
                        seams.StateTold(next);
                    }
                    break;
                case 4:
                    enchantments.Add(next, 16, 0, spellRules.Focus(caster, 180000));
                    effects.Log.Report(new SpellReport(SpellLineKind.Text, LinePartyEnchant16, next));
                    break;
                case 5:
                    enchantments.Add(next, 4, 0, spellRules.Focus(caster, 120000));
                    effects.Log.Report(new SpellReport(SpellLineKind.Text, LinePartyEnchant4, next));
                    break;
            }
        }
    }

    /// <summary>
    /// Adds amount to all six mana schools, capped at each school's maximum, or refills every
    /// school to its maximum when amount is 0. Example: mana 7, amount 5, max 10 gives 10.
    /// </summary>
    public void ManaFood(int mon, int amount)
    {
        for (int i = 0; i < Schools; i++)
        {
            short max;
            if (mon < 6)
            {
                max = party[mon].MaxMana[i];
                // Party members skip schools with no maximum; other creatures use their type's
                // maxima and are skipped entirely without a type.
                if (max == 0)
                {
                    continue;
                }
            }
            else
            {
                var type = creatures[mon].Type;
                if (type == null)
                {
                    continue;
                }
                max = type.MaxMana[i];
            }
            if (amount != 0)
            {
                int mana = spellRules.Mana(mon, i) + amount;
                spellRules.SetMana(mon, i, (short)((mana > max) ? max : mana));
            }
            else
            {
                spellRules.SetMana(mon, i, max);
            }
        }
    }

    /// <summary>
    /// Strips hiding and shadow enchantments from every creature in range and clears their hidden
    /// AI bits.
    /// </summary>
    public void Reveal(Vec3 place, float range)
    {
        
        for (int next = targets.InRadius(place, range); next != -1; next = creatures[next].NextInRadius)
        {
            QUAVIRA.Core.Physics.Creature creature = creatures[next];
            if (creature.InUse == 0) continue;
            bool changed = false;
            for (int i = 0; i < creature.EnchantCount;)
            {
                short enchant = creature.EnchantKinds[i];
                if (enchant == EnchantHiding || enchant == EnchantShadow)
                {
                    enchantments.Remove(next, i);
                    changed = true;
                    continue;
                }
                // The index advances only when nothing was removed, so the entry now at i is
                // checked again after a removal.
                i++;
            }
            // 384 covers bits 7 and 8, and -385 clears both.
            if ((creature.AiFlags & 384) != 0)
            {
                creature.AiFlags &= -385;
                changed = true;
                if ((creature.AiFlags & 0x200000) == 0)
                {
                    // The fade back in is skipped when AI flag 0x200000 is set.
                    deeds.Fade(next, FadeIn, (sbyte)creature.FadeLevel, 0, FadePeriod);
                }
                // 247 clears bit 8 of the light flags, the value of LightDimmedBit.
                world.CreatureObjects[next].LightFlags &= 247;
            }
            if (changed)
            {
                seams.StateTold(next);
            }
        }
    }

    /// <summary>
    /// Trait 4 on the caster adds a fifth plus random.Next(2); 30 becomes 36 or more.
    /// </summary>
    private int CasterBoost(int caster, int value)
    {
        if (!sheet.HasTrait(caster, 4))
        {
            return value;
        }
        return value + (value / 5 + random.Next(2));
    }

    /// <summary>
    /// Trait 45 raises and trait 46 lowers the value by a fifth plus random.Next(2), then the
    /// resistance ward applies. Example with traits 46 and 47 and zero draws: 40 becomes 32, then
    /// 24.
    /// </summary>
    private int TargetWards(int target, int value)
    {
        if (sheet.HasTrait(target, 45))
        {
            value += value / 5 + random.Next(2);
        }
        if (sheet.HasTrait(target, 46))
        {
            value -= value / 5 + random.Next(2);
        }
        return ResistanceWard(target, value);
    }

    /// <summary>
    /// Trait 47 cuts a quarter plus random.Next(2).
    /// </summary>
    private int ResistanceWard(int target, int value)
    {
        if (!sheet.HasTrait(target, 47))
        {
            return value;
        }
        return value - (value / 4 + random.Next(2));
    }

    /// <summary>
    /// Linear falloff from full value at full to zero at full+span, capped at the input. Example:
    /// value 20, span 50, distance 35, full 10 gives 20*25/50 = 10. Past the outer edge the result
    /// goes negative, which callers reject with their positive checks.
    /// </summary>
    private static int Lessened(int value, float span, float distance, float full)
    {
        int result = X87.Chop((double)value * ((double)span - ((double)distance - (double)full)) / (double)span);
        if (value < result)
        {
            return value;
        }
        return result;
    }

    /// <summary>
    /// Only a party caster hitting a party member can be spared.
    /// </summary>
    private bool SparedBySafeMode(int caster, int m)
    {
        if (caster >= 0 && caster < 6 && m < 6)
        {
            return spellWorld.SafeMode > SafeModeSparesParty;
        }
        return false;
    }

    /// <summary>
    /// Only a party caster striking a living non-party creature whose Species is nonzero makes it
    /// talk to, target and react to the caster.
    /// </summary>
    private void Provoke(int target, int caster)
    {
        if (caster < 0 || caster >= 6 || target < 6)
        {
            return;
        }
        QUAVIRA.Core.Physics.Creature creature = creatures[target];
        if (creature.Species != 0 && creature.DeathState == 0)
        {
            NpcFacts npc = creature.Npc.Value;
            npc = npc with { TalkingTo = (sbyte)caster };
            creature.Npc = npc;
            decisions.SetTarget(target, caster, 1);
            seams.NpcReacts(target, caster, 0, 0);
        }
    }

    /// <summary>
    /// A party attacker sets its bit in the victim's Damagers mask. A non-party victim is flagged
    /// and takes the attacker as its target only if it had none.
    /// </summary>
    private void Noticed(int mon, int by)
    {
        if (by >= 0 && by < 6)
        {
            creatures[mon].Damagers |= (byte)(1 << by);
        }
        if (by >= 0 && mon >= 6)
        {
            QUAVIRA.Core.Physics.Creature creature = creatures[mon];
            int current = creature.Target;
            creature.TargetFlag = 1;
            if (current == -1)
            {
                decisions.SetTarget(mon, by, 1);
            }
        }
    }
}
