/*
 * Starts a fighter's next attack, either a close blow, a thrown weapon, a bow shot or a party
 * member's bite, and sets how long the fighter waits before acting again. StartBlow checks that
 * the attacker is idle and the target is in use, lets Spoiled cancel the blow, picks the hand and
 * item, and asks CloseStyle for melee animations. It then queues a deed or missile plus a sound on
 * the AttackQueue and reports the line to the log. Indices below 6 are party members, read from
 * Party; all others read CreatureTable and the shared item defaults. The wait methods turn
 * ActionTimeOf and AdjustActionTime into PhaseClock ticks scaled by PhaseMultiplier.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Fight;

/// <summary>Fight.c ported: blows, attacks, bites, wait times and spoiling.</summary>
public sealed class FightRules
{
    CreatureTable table;
    Party party;
    IReadOnlyList<ItemKind> itemDefaults;
    AttackQueue queue;
    GameRandom random;
    /// <summary>
    /// Supplies animations, weapon readiness, traits, sounds and the report log, so the rules never
    /// reach those systems directly.
    /// </summary>
    IFightSeams seams;

    public FightRules(CreatureTable table, Party party, IReadOnlyList<ItemKind> items,
        AttackQueue queue, GameRandom random, IFightSeams seams)
    {
        this.table = table;
        this.party = party;
        itemDefaults = items;
        this.queue = queue;
        this.random = random;
        this.seams = seams;
    }

    const int ThrowSequence = 80;
    const int BowSequence = 70;
    const int BiteSequence = 120;
    const int ClawSequence = 125;
    const int PunchSequence = 90;
    const int StrongPunchSequence = 91;
    const int KickSequence = 93;
    const int StrongKickSequence = 94;
    const int StabSequence = 56;
    const int SwingSequence = 50;
    const int ThrustSequence = 49;
    const int SwingSound = 579;
    const int ThrowSound = 581;
    const int BowSound = 7;
    const int BowStringSound = 6;
    const int AttackVoice = 4;
    const int BareRightHand = 56;
    const int BareLeftHand = 57;
    const int AmmunitionSlot = 4;
    const int MemberBowDelay = 8;
    const int ShootingHand = 13;
    const int SpoilMessage = 199;
    /// <summary>
    /// StyleBite, StyleClaw, StyleStab and StyleReturns are tested against StyleB, while StylePunch
    /// and StyleKick are tested against StyleA.
    /// </summary>
    const byte StyleBite = 4;
    const byte StyleClaw = 2;
    const byte StyleStab = 8;
    const byte StyleReturns = 32;
    const byte StylePunch = 64;
    const byte StyleKick = 128;
    /// <summary>
    /// BlowFlags bits: SpecialBlow doubles the next wait in AdjustActionTime, and OffHandFollows
    /// makes the next StartBlow use the off hand.
    /// </summary>
    const byte SpecialBlow = 1;
    const byte OffHandFollows = 2;
    const int SpecialBlowChance = 25;
    const int MinimumWait = 500;
    const float MissileSpeed = 4096f;
    const int FlusteredRoll = 20;
    const int DazedRoll = 24;
    const double WaitScale = 0.0001;

    /// <summary>
    /// Shared working value: StartBlow and CloseStyle overwrite it step by step, and Missile copies
    /// it into the event's Sequence, so it has to be final before Missile is built.
    /// </summary>
    public int Animation { get; set; }

    // @origin Fight.c:1619 StartBlow(uint32)
    public void StartBlow(int mon, int target)
    {
        Creature c = table[mon];
        bool offHand = (c.BlowFlags & OffHandFollows) != 0;
        // The off-hand flag is cleared before the validity checks, so a blow that is abandoned
        // still uses it up.
        if (offHand) c.BlowFlags = (byte)(c.BlowFlags & ~OffHandFollows);

        // Only an Action of 0 or 1 may start a blow; any other action in progress makes the call
        // do nothing.
        if (mon < 0 || target == -1 || table[target].InUse == 0 ||
            (c.Action != 0 && c.Action != 1))
            return;

        Animation = seams.Animations.ReadyAnimation(mon, 47);
        // Both random draws happen before the Spoiled check, so a spoiled blow still uses up the
        // same random values.
        int sound = random.Next(2) == 0 ? SwingSound : 0;
        bool voice = random.Next(2) != 0;
        if (Spoiled(mon, SpoilMessage)) return;

        bool consumesCharge = false;
        int skill, weaponSlot = 0, ammoSlot = 0, weaponItem, ammunition;
        short weapon = 0;
        if (mon < 6)
        {
            PartyMember m = party[mon];
            skill = m.SkillLevel(Skill.KungFu);
            // Kung fu with both hands bare picks hand 0 or 1 at random instead of asking for
            // weapons to be readied.
            if (skill > 0 && m.Ready[0] == BareRightHand && m.Ready[1] == BareLeftHand)
                weapon = (short)(random.Next(2) != 0 ? 1 : 0);
            else if (offHand)
            {
                short o = m.Ready[1];
                // An off-hand item that is unfit, or that is not a close-combat weapon, cancels
                // the blow and starts the normal attack wait.
                if (seams.MemberWeaponUnfit(mon, target, o) != 0 ||
                    itemDefaults[m.Items[o].Id].WeaponKind != 0) { SetAttackWait(mon); return; }
                weapon = 1;
            }
            else seams.MemberReadyWeapons(mon, target);
            weaponSlot = m.Ready[weapon];
            weaponItem = m.Items[weaponSlot].Id;
            ammoSlot = m.Ready[AmmunitionSlot];
            // Slot -1 means nothing is readied for ammunition, which counts as item 0, the value
            // the bow branch rejects.
            ammunition = ammoSlot == -1 ? 0 : m.Items[ammoSlot].Id;
            short kind = itemDefaults[weaponItem].WeaponKind;
            // A member's thrown weapon uses up a charge when flag bit 16 is clear or it has one
            // charge or fewer; the same rule applies to bow ammunition.
            if (kind == 1) consumesCharge = (itemDefaults[weaponItem].Flags & 16) == 0 ||
                    !(m.Items[weaponSlot].Charges > 1);
            else if (kind == 2)
            {
                // A member with a bow and no ammunition gets a report and no attack wait, so they
                // can act again at once.
                if (ammunition == 0) { seams.Log.Report(new FightReport(FightLine.NoAmmunition, mon, target, 0, 0, -1, 0)); return; }
                consumesCharge = (itemDefaults[ammunition].Flags & 16) == 0 ||
                    !(m.Items[ammoSlot].Charges > 1);
            }
        }
        else
        {
            Creature creature = table[mon];
            skill = creature.Type?.Skill ?? 0;
            short roll = creature.Equipment[1];
            // A creature throws its Equipment[1] item one time in three, and only if that slot is
            // filled and the item is fit for this target.
            if (roll != -1 && random.Next(3) == 0 && seams.CreatureWeaponUnfit(mon, target, roll) == 0) weapon = 1; else weapon = 0;
            if (weapon == 0) seams.CreatureReadyWeapons(mon, target);
            weaponItem = creature.Equipment[weapon];
            ammunition = creature.Equipment[AmmunitionSlot];
            short kind = itemDefaults[weaponItem].WeaponKind;
            // Creature throwing weapons with the StyleReturns bit never use up a charge, and
            // creatures ignore charge counts entirely.
            if (kind == 1) consumesCharge = (itemDefaults[weaponItem].Flags & 16) == 0 &&
                    (itemDefaults[weaponItem].StyleB & StyleReturns) == 0;
            else if (kind == 2)
            {
                // Creatures with no ammunition (-1 or 0) simply skip the blow without a report.
                if (ammunition is -1 or 0) return;
                consumesCharge = (itemDefaults[ammunition].Flags & 16) == 0;
            }
        }

        ItemKind w = itemDefaults[weaponItem];
        int verb = -1, special = 0;
        int minSolution = 0, inclusiveSolution = 0;
        bool missile = false;
        int thrown = 0;

        switch (w.WeaponKind)
        {
            case 0:
                voice = CloseStyle(mon, w, skill, offHand, ref verb, ref special, voice);
                Animation = seams.Animations.SwingAnimation(mon, Animation);
                break;
            case 1:
                sound = ThrowSound;
                verb = random.Next(2);
                voice = false;
                Animation = seams.Animations.ThrowAnimation(mon, ThrowSequence);
                thrown = weaponItem;
                minSolution = 1;
                // A weapon that is not used up gets its item id passed as the missile's keep
                // value; a used-up one passes 0.
                inclusiveSolution = consumesCharge ? 0 : weaponItem;
                break;
            case 2:
                verb = random.Next(2);
                missile = true;
                Animation = seams.Animations.BowAnimation(mon, BowSequence);
                voice = false;
                if (!seams.Animations.HasAnimation(mon, Animation)) Animation = seams.Animations.ReadyAnimation(mon, 47);
                // Members use a fixed bow-string delay, while creatures take BowDelay from their
                // type, or 0 when they have no type.
                int bowDelay = mon < 6 ? MemberBowDelay : table[mon].Type?.BowDelay ?? 0;
                queue.AddKeyEvent(mon, Animation, bowDelay, target, 32, ammunition, ShootingHand, BowStringSound);
                sound = BowSound;
                thrown = ammunition;
                break;
        }

        // If the chosen animation is missing for this fighter, the ready animation is used
        // instead, so an animation always plays.
        if (!seams.Animations.HasAnimation(mon, Animation)) Animation = seams.Animations.ReadyAnimation(mon, 47);
        c.AttackHand = weapon;
        c.Action = 2;
        c.ActionArg = 2;
        c.ActionAnimation = (short)Animation;
        seams.Animations.PlayAnimation(mon, Animation,
            seams.Animations.ReadyAnimation(mon, 47));

        // Missiles replace the melee deed: bows pass ammunition and its slot, throws pass the
        // weapon and its slot.
        if (thrown != 0) queue.AddMissile(Missile(mon, target, weaponItem, weaponSlot, missile ? ammunition : weaponItem,
            missile ? ammoSlot : weaponSlot, missile, minSolution, thrown, inclusiveSolution));
        else
        {
            // Voice is turned off for throws and bows, so only melee blows can play the creature's
            // attack voice.
            if (voice) { int v = seams.CreatureSound(mon, AttackVoice); if (v != 0) seams.Sound(v, mon); }
            queue.AddDeed(mon, Animation, target, 21, offHand ? 1 : 0);
        }
        // The sound is queued every time, even when it is 0 because the earlier coin toss chose
        // silence.
        queue.AddSound(mon, Animation, target, sound);
        seams.Log.Report(new FightReport(FightLine.Attack, mon, target,
            missile ? ammunition : weaponItem, missile ? ammoSlot : weaponSlot, verb, special));
    }

    // @origin Fight.c:1718-1774 close style selection
    bool CloseStyle(int mon, ItemKind weapon, int skill, bool offHand, ref int verb, ref int special, bool voice)
    {
        // Bite, claw, punch and kick return true, so the voice plays whatever the caller passed
        // in, and they leave the verb at -1 with no chance of a special blow.
        if ((weapon.StyleB & StyleBite) != 0) { Animation = BiteSequence; return true; }
        if ((weapon.StyleB & StyleClaw) != 0) { Animation = ClawSequence + seams.Animations.AnimationVariant(mon, ClawSequence, 2); return true; }
        if ((weapon.StyleA & StylePunch) != 0)
        {
            // Strong punches need skill above 3 and a coin toss; Either falls back to the other
            // punch when the preferred one is missing.
            bool strong = skill > 3 && random.Next(2) != 0;
            Animation = strong ? Either(mon, StrongPunchSequence, PunchSequence)
                               : Either(mon, PunchSequence, StrongPunchSequence);
            // With neither punch available, a stab-capable weapon uses a stab variant and anything
            // else uses a swing variant.
            if (!seams.Animations.HasAnimation(mon, Animation))
                Animation = (weapon.StyleB & StyleStab) != 0
                    ? BareRightHand + seams.Animations.AnimationVariant(mon, BareRightHand, 4)
                    : SwingSequence + seams.Animations.AnimationVariant(mon, SwingSequence, 3);
            return true;
        }
        if ((weapon.StyleA & StyleKick) != 0)
        {
            bool strong = skill > 6 && random.Next(2) != 0;
            Animation = strong ? Either(mon, StrongKickSequence, KickSequence)
                               : Either(mon, KickSequence, StrongKickSequence);
            return true;
        }

        if ((weapon.StyleB & StyleStab) != 0)
        {
            int stab = seams.Animations.AnimationVariant(mon, BareRightHand, 4);
            Animation = BareRightHand + stab;
            // The verb becomes 1 when stab variant 1 is chosen and 2 for any other variant; when
            // the stab animation is missing, a swing variant is used and the verb is set to that
            // variant.
            if (seams.Animations.HasAnimation(mon, Animation)) verb = stab != 1 ? 2 : stab;
            else { verb = seams.Animations.AnimationVariant(mon, SwingSequence, 3); Animation = SwingSequence + verb; }
        }
        else
        {
            verb = 0;
            Animation = ThrustSequence;
            // A thrust needs flag bit 32 on the weapon and the thrust animation; otherwise it
            // falls back to a swing.
            if ((weapon.Flags & 32) == 0 || !seams.Animations.HasAnimation(mon, ThrustSequence))
            {
                verb = seams.Animations.AnimationVariant(mon, SwingSequence, 3);
                Animation = SwingSequence + verb;
            }
        }

        // Only main-hand stab or swing blows get the 25% special blow, and only when trait 1 is
        // usable; the flag later doubles the wait.
        if (!offHand && seams.Traits.TraitUsable(mon, 1) && random.Next(100) < SpecialBlowChance)
        {
            table[mon].BlowFlags |= SpecialBlow;
            special = SpecialBlow;
        }
        return voice;
    }

    int Either(int mon, int wanted, int other)
        => seams.Animations.HasAnimation(mon, wanted) ? wanted : other;

    // @origin Fight.c:1786-1827 StartMissile geometry
    MissileEvent Missile(int mon, int target, int weapon, int weaponSlot,
        int ammunition, int ammunitionSlot, bool bow, int thrown, int flying, int keep)
    {
        // Members read damage, parry, accuracy and heft from the inventory items they carry, while
        // creatures read them from the item defaults; ammunition values are added only for bows.
        Dice damage; int parry, accuracy, heft;
        if (mon < 6)
        {
            PartyMember m = party[mon];
            InventoryItem ammo = m.Items[ammunitionSlot], wpn = m.Items[weaponSlot];
            damage = ammo.Damage; parry = ammo.Parry;
            accuracy = wpn.HitBonus + (bow ? ammo.HitBonus : 0);
            heft = wpn.Heft + (bow ? ammo.Heft : 0);
        }
        else
        {
            ItemKind ammo = itemDefaults[ammunition], wpn = itemDefaults[weapon];
            damage = ammo.Damage; parry = ammo.Parry;
            accuracy = wpn.HitBonus + (bow ? ammo.HitBonus : 0);
            heft = wpn.Heft + (bow ? ammo.Heft : 0);
        }
        return new MissileEvent
        {
            Creature = mon, Sequence = Animation, Target = target, Hand = thrown, Kind = flying,
            Speed = MissileSpeed, Tracking = 1, ThrownWord = keep, Weapon = weapon,
            Ammunition = ammunition, Slot = ammunitionSlot, Parry = parry,
            AccuracyBonus = accuracy, Heft = heft,
            DiceCount = damage.Count, DiceSides = damage.Sides, DiceBonus = damage.Bonus,
        };
    }

    const short BiteHand = 3;
    const short BiteSlot = 59;
    const int LungeSequence = 102;

    // @origin Fight.c:1831 StartBite(uint32) — a member's canine fight
    public void StartBite(int member, int target)
    {
        if (member < 0 || target == -1 || table[target].InUse == 0 ||
            member >= 6) return;
        Creature c = table[member];
        if (c.Action != 0 && c.Action != 1) return;

        Animation = seams.Animations.ReadyAnimation(member, 47);
        int sound = random.Next(2) == 0 ? SwingSound : 0;
        PartyMember who = party[member];
        // The bite is recorded as a ready item, so later code finds the attack item through the
        // member's hand slot 3.
        who.Ready[BiteHand] = BiteSlot;

        Animation = BiteSequence;
        // The animation falls back from bite to lunge and then to the ready animation.
        if (!seams.Animations.HasAnimation(member, BiteSequence)) Animation = LungeSequence;
        if (!seams.Animations.HasAnimation(member, Animation)) Animation = seams.Animations.ReadyAnimation(member, 47);

        c.Action = 2;
        c.ActionArg = 2;
        c.AttackHand = BiteHand;
        c.ActionAnimation = (short)Animation;
        seams.Animations.PlayAnimation(member, Animation,
            seams.Animations.ReadyAnimation(member, 47));
        // The deed's last argument is -1 here, where StartBlow passes 0 or 1 for the hand.
        queue.AddDeed(member, Animation, target, 21, -1);
        queue.AddSound(member, Animation, target, sound);
        seams.Log.Report(new FightReport(FightLine.Attack, member, target, who.Items[BiteSlot].Id, BiteSlot, -1, 0));
    }

    // @origin Fight.c:1870 NCFlusteredOrDazed
    public bool Spoiled(int mon, int message)
    {
        Creature c = table[mon];
        // Checks affliction 9, then affliction 12; the first one that fires spoils the blow.
        foreach ((int affliction, int roll) in new[] { (9, FlusteredRoll), (12, DazedRoll) })
        {
            // The roll has to beat Composure, so a high composure makes spoiling rare, and a
            // composure at or above the roll range may rule it out.
            if (c.Afflictions[affliction] != 0 && random.Next(roll) > c.Composure)
            {
                SetAttackWait(mon);
                seams.Log.Report(new FightReport(FightLine.Spoiled, mon, -1, 0, 0, message, affliction));
                return true;
            }
        }
        return false;
    }

    // @origin Fight.c:1543 SetAttackWait(void)
    public void SetAttackWait(int mon)
    {
        Creature c = table[mon];
        // The wait combines random variation with quickness and any special-blow doubling, and it
        // is never less than MinimumWait.
        int time = AdjustActionTime(mon, ActionTimeOf(mon));
        c.Action = 12;
        c.ActionTimer = 0;
        if (time < MinimumWait) time = MinimumWait;
        int ticks = X87.Chop(time * (PhaseMultiplier * (double)(float)WaitScale));
        // PhaseClock only ever grows here, so a longer wait that is already pending is kept.
        if ((uint)ticks > c.PhaseClock) c.PhaseClock = (uint)ticks;
        c.AttackHand = 0;
        c.ActionArg = 12;
        c.ActionAnimation = (short)seams.Animations.ReadyAnimation(mon, 47);
        seams.Animations.PlayAnimation(mon, seams.Animations.ReadyAnimation(mon, 47));
    }

    // @origin Fight.c:1556 SetDisarmWait(void)
    public void SetDisarmWait(int mon, int sequence)
    {
        Creature c = table[mon];
        bool playNow = c.Action == 16;
        // Does nothing unless the creature is in action 16 now or has 16 queued as its next
        // ActionArg.
        if (!playNow && c.ActionArg != 16) return;
        c.ActionAnimation = (short)sequence;
        if (playNow) c.Action = 12;
        c.ActionArg = 12;
        c.AttackHand = 0;
        // Unlike SetAttackWait, this overwrites PhaseClock outright and skips AdjustActionTime.
        c.PhaseClock = (uint)X87.Chop(ActionTimeOf(mon) * (PhaseMultiplier * (double)(float)WaitScale));
        if (playNow) seams.Animations.PlayAnimation(mon, c.ActionAnimation,
            seams.Animations.ReadyAnimation(mon, 47));
    }

    // @origin FIGHT.C:7449 SetAttackWait's multiplier global
    public float PhaseMultiplier { get; set; }

    // @origin Fight.c:1557 ActionTimeOf(int16)
    public int ActionTimeOf(int mon)
    {
        Creature c = table[mon];
        int t = c.ActionTime;
        // Members vary by up to a quarter of the base time and creatures by up to half; for
        // example, a base of 800 gives Next(200) for a member.
        t += random.Next(mon < 6 ? t / 4 : t / 2);
        if (c.ExtraActionTime != 0)
        {
            // Extra action time is applied once and then cleared.
            t += c.ExtraActionTime;
            c.ExtraActionTime = 0;
        }
        return t < MinimumWait ? MinimumWait : t;
    }

    // @origin Fight.c:1581 AdjustActionTime(int16,int32*)
    public int AdjustActionTime(int mon, int t)
    {
        Creature c = table[mon];
        // The step q is taken from the time before any doubling; for example, t=900 with a special
        // blow becomes 1800 with q=300.
        int q = t / 3;
        if ((c.BlowFlags & SpecialBlow) != 0)
        {
            c.BlowFlags = (byte)(c.BlowFlags & ~SpecialBlow);
            t += t;
        }
        int quickness = c.Quickness;
        // Each point of positive quickness subtracts q and then halves it: 900 with quickness 2
        // gives 900-300-150=450.
        for (; quickness > 0; quickness--)
        {
            t -= q;
            q /= 2;
        }
        // Negative quickness adds the same q every time: 900 with quickness -2 gives 1500.
        for (; quickness < 0; quickness++) t += q;
        return t;
    }
}
