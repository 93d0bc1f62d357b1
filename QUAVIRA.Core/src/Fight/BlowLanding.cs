using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Applies a landed blow to a defender. Accuracy and parry decide the hit. The weapon's
/// damage dice, cut down by the defender's armour and shield, decide what is left of it.
/// The sound, the message and the practice marks are the feedback. The attacker's
/// <c>ActionArg</c> (2 means a hand is chosen) picks the hand, so both hands share
/// the method.
/// </summary>
/// <param name="decisions">The monsters' decision memory.</param>
/// <param name="random">The mechanics' random stream.</param>
/// <param name="items">The item kinds, by index in the loaded item table.</param>
/// <param name="steps">The remaining tick work: the hurt and the special attacks.</param>
/// <param name="seams">The rest of the fight the landing reaches across: npc reactions,
/// weapon reach, sounds, encumbrance, broken items, skill announcements and the log.</param>
public sealed class BlowLanding(
    CreatureTable table,
    ObjectWorld world,
    Party party,
    PartyMotion motion,
    IReadOnlyList<ItemKind> items,
    FightSounds sounds,
    FightFlags flags,
    CreatureDecisions decisions,
    GameRandom random,
    IFightSeams seams,
    IFightSteps steps)
{
    /// <summary>
    /// What the combat log's line carries, stamped with the attacker, the defender
    /// and the attacker's weapon slot.
    /// </summary>
    public BlowMessage Message
    {
        get => _message;
        // The stamp reads _attacker, _defender and _weaponSlot at the moment of setting, so those
        // fields must be set before any message is assigned. A message set earlier would carry the
        // previous blow's names.
        private set => _message = value with { Attacker = _attacker, Defender = _defender, WeaponSlot = _weaponSlot };
    }

    /// <summary>
    /// The quest guardian's species.
    /// </summary>
    private const short QuestGuardian = 73;

    /// <summary>
    /// The quest warden's species.
    /// </summary>
    private const short QuestWarden = 72;

    /// <summary>
    /// The floor the warden's hit points are put back on at each blow.
    /// </summary>
    private const short WardenHitPoints = 1000;

    /// <summary>
    /// The creature class that only magic can hurt.
    /// </summary>
    private const short MagicClass = 12;

    /// <summary>
    /// The kill flags that open the guardian and the warden to blows.
    /// </summary>
    private const int GuardianFlag = 2936;
    private const int WardenFlag = 2931;

    /// <summary>
    /// The number of inventory slots a party member carries.
    /// </summary>
    private const int PackSlots = 56;

    /// <summary>
    /// The bonus kind of a magical or slaying weapon.
    /// </summary>
    private const int Magical = 15;
    private const int SlayerItem = 196;
    private const int SlayerSpecies = 52;
    private const int TrainingSpecies = 128;

    /// <summary>
    /// The stone and ghost classes have their own hit sounds.
    /// </summary>
    private const short ClassStoneA = 09;
    private const short ClassStoneB = 10;
    private const short ClassGhostA = 02;
    private const short ClassGhostB = 03;
    private const byte StyleClaw = 2;
    private const byte StyleNatural = 0x10;
    private const byte StylePunch = 0b0100_0000;
    private const byte StyleKick = 0b1000_0000;
    private const int ThrownHitSound = 9;
    private const int DeadSound = 4;

    /// <summary>
    /// Slot 1 is the off hand. The main blow, and any hand-to-hand fist, say 0.
    /// </summary>
    private const int ModeOffHand = 1;
    private const int ModeMain = 0;

    /// <summary>
    /// The special of a reaching weapon.
    /// </summary>
    private const int Reaching = 3;

    /// <summary>
    /// The world's coordinates are 2048 to the unit; the weapon kinds' reach is in whole
    /// units, so the distance is brought down by 1/2048 before comparing.
    /// </summary>
    private const float ReachScale = 1f / 2048f;

    /// <summary>
    /// A roll of zero always lands; one of nineteen never does.
    /// </summary>
    private const int AlwaysHits = 0;
    private const int AlwaysMisses = 19;

    /// <summary>
    /// Ten in a hundred is the criticals' chance.
    /// </summary>
    private const int CriticalChance = 10;

    /// <summary>
    /// The message last reported and what it is stamped with.
    /// </summary>
    private BlowMessage _message;
    private int _attacker;
    private int _defender;
    private int _weaponSlot;
    /// <summary>
    /// The accuracy bonus for naturally leading the living nearby.
    /// </summary>
    private const int MostCritical = 3;

    /// <summary>
    /// How near a natural leader must be, in world units.
    /// </summary>
    private const float LeaderReach = 6144f;

    /// <summary>
    /// No target, and no deed queued.
    /// </summary>
    private const int NoDeed = -1;

    /// <summary>
    /// The deed that makes a blow.
    /// </summary>
    private const short DeedBlow = 21;

    /// <summary>
    /// The blow flag that marks an off-hand follow-up.
    /// </summary>
    private const byte FollowsOffHand = 0b0000_0010;

    /// <summary>
    /// The wearing roll and the floor it must pass.
    /// </summary>
    private const int WearRoll = 400;
    private const int WearFloor = 300;

    /// <summary>
    /// The highest skill level.
    /// </summary>
    private const int MostSkillLevel = 12;

    public bool Land(int att, int def, int mode)
    {
        if (att < 0 || def == NoDeed || table[def].InUse == 0)
        {
            return false;
        }

        var wAtt = table[att];
        var wDef = table[def];
        wAtt.ActionTimer = 0;
        // These must be set before Message is reset below, because the reset is stamped with them.
        _attacker = att;
        _defender = def;
        _weaponSlot = 0;
        Message = default(BlowMessage);

        // Indices below 6 index the party, the rest the creature table. Only a party attack on a
        // live creature with a species stirs its reaction.
        if (att < 6 && def >= 6 && wDef.Species != 0 && wDef.DeathState == 0)
        {
            // A blow lands on a live npc: start it watching what hurt it,
            // and let the npc's own reaction speak.
            if (wDef.Npc is { } npc)
            {
                wDef.Npc = npc with { TalkingTo = (sbyte)att };
            }
            decisions.SetTarget(def, att, 1);
            seams.NpcReacts(def, att, 0, 0);
        }

        // Only ActionArg 2 takes the chosen hand. Anything outside 0 to 3 falls back to 0, which
        // keeps slot 4, the secondary, from being used as the hand.
        int hand = wAtt.ActionArg == 2 ? wAtt.AttackHand : 0;
        if (hand < 0 || hand > 3)
        {
            hand = 0;
        }

        int bonus = -1, base_item = 0, secondary = 0, item, off_item;
        PartyMember? p = null;

        if (att < 6)
        {
            p = party[att];
            base_item = p.Ready[hand];
            _weaponSlot = base_item;
            secondary = p.Ready[4];
            item = p.Items[base_item].Id;
            off_item = p.ItemIdAt(secondary);

            // Item flag 32, or the slaying item against its species, makes the bonus Magical. That
            // bonus is passed to Invulnerable and Hurt.
            if ((p.Items[base_item].Flags & 32) != 0)
            {
                bonus = Magical;
            }

            if (p.Items[base_item].Id == SlayerItem && wDef.Species == SlayerSpecies)
            {
                bonus = Magical;
            }
        }
        else
        {
            item = wAtt.Equipment[hand];
            off_item = wAtt.Equipment[4];
        }

        // This is the default hit sound, replaced below for stone, ghost and punch targets and by
        // sound 9 for kinds 1 and 2.
        int sound = sounds.Hit[random.Next(CriticalChance)];
        bool alive = false;
        int crit = 0;
        if (def >= 6 && wDef.Type is { } m)
        {
            switch (m.Class)
            {
                case ClassStoneA or ClassStoneB:
                    sound = sounds.HitStone[random.Next(3)];
                    break;

                case ClassGhostA or ClassGhostB:
                    sound = sounds.HitGhost[random.Next(3)];
                    alive = true;
                    break;
            }

            // Size is known only for creature defenders with a type. A party defender leaves crit
            // at 0 and skips the heft weighing.
            crit = m.Size;
        }

        ItemKind wpn = items[item];
        int weapon_special = 0, sound_chance = 0;
        bool special_hand_to_hand = false, special_reach = false;
        int special = 0;
        switch (wpn.WeaponKind)
        {
            case 0:
                if ((wpn.StyleB & StyleClaw) != 0 || (wpn.StyleA & (StylePunch | StyleKick)) != 0)
                {
                    sound = sounds.HitPunch[random.Next(3)];
                }

                if ((wpn.StyleA & (StylePunch | StyleKick)) != 0)
                {
                    weapon_special = p is not null ? p.SkillLevel(Skill.KungFu) : wAtt.Type?.Skill ?? 0;
                }

                if ((wpn.StyleB & StyleNatural) != 0)
                {
                    special_hand_to_hand = true;
                    // Natural weapons add a third of the class level, so level 9 adds 3.
                    weapon_special += p is not null ? seams.ClassLevel(att, 0) / 3
                        : (wAtt.Type?.Level ?? 0) / 3;
                }

                sound_chance = random.Next(2);
                break;

            case 1:
                sound_chance = random.Next(2) + 1;
                sound = 9;
                break;

            case 2:
                {
                    special_reach = true;
                    special = Reaching;
                    sound_chance = random.Next(2) + 1;
                    sound = 9;
                    break;
                }
        }

        var dist = PartyOrders.Distance(world.CreatureObjects[att].CollisionBase,
            world.CreatureObjects[def].CollisionBase);

        int null_chance = 0;
        if (!seams.WeaponReaches(att, def, item))
        {
            // Only kind 2 sets special in a blow, so any other weapon out of reach stops here with
            // OutOfReach.
            if (special == 0)
            {
                Message = new BlowMessage(BlowLine.OutOfReach, -1, 0, false);
                return true;
            }

            // The overreach, scaled by ReachScale, becomes an accuracy penalty; a negative result
            // counts as none.
            null_chance = X87.Chop(((double)dist - wpn.Reach) * (double)ReachScale);
            if (null_chance < 0)
            {
                null_chance = 0;
            }
        }

        // The || keeps Invulnerable from running for a collapsing or dead defender. When it does
        // run, it may refill the warden's hit points, which is why it comes before the hit point
        // check below.
        if (wDef.DeathState is DeathStates.Stone or DeathStates.Dead
            || Invulnerable(def, bonus))
        {
            Message = wDef.Species == TrainingSpecies
                ? new BlowMessage(BlowLine.Unhurt, -1, random.Next(32) + 112, false)
                : new BlowMessage(BlowLine.Unhurt, random.Next(2) + 1, 0, false);
            seams.Sound(sounds.Armor[random.Next(9)], def);
            return true;
        }

        if (wDef.HitPoints <= 0)
        {
            Message = new BlowMessage(BlowLine.AlreadyDead, -1, 0, false);
            seams.Sound(DeadSound, def);
            return true;
        }

        if (X87.Above(wpn.MinimumReach, dist) && special != 0)
        {
            Message = new BlowMessage(BlowLine.TooClose, -1, 0, false);
            return true;
        }

        int accuracy = (p is not null ? p.Items[base_item].HitBonus : wpn.HitBonus)
            + wAtt.Accuracy;

        if (special_reach)
        {
            // A reaching weapon adds the secondary item's hit bonus, and takes its heft and damage
            // from that item too.
            accuracy += p is not null ? p.ItemAt(secondary).HitBonus : items[off_item].HitBonus;
        }

        if (crit != 0)
        {
            int heft = p is not null ? p.Items[base_item].Heft : wpn.Heft;
            if (special_reach)
            {
                heft += p is not null ? p.ItemAt(secondary).Heft : items[off_item].Heft;
            }

            accuracy = HeftAgainstSize(accuracy, heft, crit, wAtt.Might);
        }

        if (weapon_special != 0)
        {
            accuracy += weapon_special;
        }
        else if (wpn.Skill > 0 && p is not null)
        {
            accuracy += p.SkillLevel((Skill)wpn.Skill);
        }

        int strength = 0;
        if (p is not null && wpn.StrengthNeeded != 0)
        {
            strength = wAtt.Strength - wpn.StrengthNeeded;
            if (strength > 0)
            {
                // A strength surplus counts only for weapons needing more than 11, and then only a
                // quarter of it: strength 18 against 12 adds 1. A deficit is kept whole: strength
                // 8 against 12 costs 4 accuracy and later part of the damage.
                strength = wpn.StrengthNeeded <= 11 ? 0 : strength / 4;
            }

            accuracy += strength;
        }

        accuracy += wAtt.Might;
        accuracy += NaturalLeader(att);

        // AI bit 256 outranks bit 128, so only one of the two bonuses applies.
        if ((wAtt.AiFlags & 256) != 0)
        {
            accuracy += 6;
        }
        else if ((wAtt.AiFlags & TrainingSpecies) != 0)
        {
            accuracy += 3;
        }

        accuracy -= null_chance;

        // Blinded costs CRITICAL_CHANCE, then frightened; a shrunk attacker gains.
        if (wAtt.Afflictions[Affliction.Blinded] != 0)
        {
            accuracy -= CriticalChance;
        }
        else if (wAtt.Afflictions[Affliction.Frightened] != 0)
        {
            accuracy -= 2;
        }
        else if ((wAtt.Status & 32) != 0)
        {
            accuracy += 2;
        }

        if (p is not null)
        {
            accuracy -= seams.Encumbrance(att);
        }

        // to_hit 0 marks a helpless defender that gets no parry at all, -1 an impaired one, and 1
        // a normal one.
        int to_hit;
        if (wDef.Afflictions[Affliction.Asleep] != 0
            || wDef.Afflictions[Affliction.Paralyzed] != 0
            || wDef.DeathState != 0)
        {
            accuracy += CriticalChance;
            to_hit = 0;
        }
        else if (wDef.Afflictions[Affliction.Blinded] != 0)
        {
            to_hit = -1;
            accuracy += 8;
        }
        else if (wDef.Afflictions[Affliction.Frightened] != 0)
        {
            to_hit = -1;
            accuracy += 4;
        }
        else if ((wDef.Status & 32) != 0)
        {
            to_hit = -1;
            accuracy += 6;
        }
        else
        {
            to_hit = 1;
        }

        if ((wDef.AiFlags & 256) != 0)
        {
            accuracy -= 6;
        }
        else if ((wDef.AiFlags & TrainingSpecies) != 0)
        {
            accuracy -= 3;
        }

        if (mode == ModeOffHand && p is not null)
        {
            int swords = p.SkillLevel(Skill.SecondWeapon) / 2;
            accuracy -= 4;
            // The off hand costs 4 accuracy and wins back half the second-weapon level, at most 4.
            // Level 5 gives back 2; level 8 or more cancels the cost.
            accuracy += swords > 4 ? 4 : swords;
        }

        int armor_value = wDef.ArmorClass + wDef.ArmorBonus;
        int shield = wDef.ShieldValue;
        int parry = 0;
        if (to_hit != 0)
        {
            parry = wDef.Defense;
            // Agility is halved only when the defender is impaired and the agility is positive;
            // zero or negative agility counts whole.
            parry += to_hit > 0 || wDef.Agility <= 0 ? wDef.Agility : wDef.Agility / 2;

            if (seams.Traits.TraitUsable(def, 26))
            {
                parry += to_hit > 0 ? 4 : 2;
            }
        }

        if (def < 6)
        {
            // A party defender loses two parry per point of encumbrance even when helpless. Parry
            // may go negative and then widens the attacker's margin.
            parry -= 2 * seams.Encumbrance(def);
        }

        // The single & evaluates both sides, so TraitUsable is called even when alive is false.
        if (seams.Traits.TraitUsable(att, 10) & alive)
        {
            accuracy += 3;
        }

        if (seams.Traits.TraitUsable(att, 9))
        {
            accuracy += 2;
        }

        if (p is not null)
        {
            accuracy += random.Next(p.SkillLevel(Skill.Gallantry));
        }

        if (def < 6)
        {
            accuracy -= random.Next(party[def].SkillLevel(Skill.Leadership));
        }

        int parried = random.Next(20);
        // The training species always gets the roll of zero, so every blow at it passes both the
        // hit and the armour checks.
        if (def >= 6 && wDef.Species == TrainingSpecies)
        {
            parried = 0;
        }

        // The blow lands when accuracy beats parry by more than the roll. Accuracy 15 against
        // parry 8 leaves 7, which hits on rolls 0 to 6 and misses from 7 up; 0 always lands and 19
        // always misses.
        if (parried == AlwaysMisses || parried != AlwaysHits && accuracy - parry <= parried)
        {
            Message = new BlowMessage(BlowLine.Miss, -1, 0, false);
            return true;
        }

        Dice dam = p is not null
            ? (special_reach ? p.ItemAt(secondary).Damage : p.Items[base_item].Damage)
            : (special_reach ? items[off_item].Damage : wpn.Damage);
        int damage = Dice(dam);
        int net = damage;
        if (!special_hand_to_hand)
        {
            if (strength > 0)
            {
                net = damage + strength;
            }
            else if (strength < 0)
            {
                // A deficit takes half of itself off the damage, but never more than half the
                // damage. Damage 9 with strength -6 loses 3; damage 4 with strength -10 loses 2.
                int half = Abs(strength) / 2;
                int ceil = damage / 2;
                net -= half > ceil ? ceil : half;
            }

            if (wAtt.DamageBonus > 0)
            {
                net += random.Next(wAtt.DamageBonus) + 1;
            }
            else if (wAtt.DamageBonus < 0)
            {
                net -= random.Next(Abs(wAtt.DamageBonus)) + 1;
            }
        }

        // Wear: a carried weapon that can break scales the blow by its
        // condition and wears toward breaking; the flag says whether the
        // blow is gone with the item. Natural attacks have no weapon.
        bool break_flag = false;
        if (!special_hand_to_hand && p is not null)
        {
            int full = wpn.Durability.Count * wpn.Durability.Sides + wpn.Durability.Bonus;
            if (full > 0)
            {
                var it = p.Items[base_item];
                // Condition takes off half of the blow's missing share. Net 10 with condition 30
                // of full 60 gives 10 - (10 - 5) / 2 = 8. Full is the durability dice's highest
                // total.
                net -= (net - it.Condition * net / full) / 2;
                break_flag = Wear(att, base_item, it, full, armor_value);
            }
        }

        int to_dodge = (special_reach ? p is not null ? p.ItemAt(secondary).Parry : items[off_item].Parry
                        : p is not null ? p.Items[base_item].Parry : wpn.Parry) + weapon_special;

        // The same roll is reused against the weapon's parry plus accuracy, now cut by armour and
        // shield. With to_dodge 2, accuracy 10, armour 5, shield 3 and a roll of 5, the total of 4
        // fails to beat the roll. Without the shield it would be 7, so struck is true and the
        // shield takes the wear.
        if (parried == AlwaysMisses || parried != AlwaysHits
            && to_dodge + accuracy - armor_value - shield <= parried)
        {
            bool struck = shield > 0 && to_dodge + accuracy - armor_value > parried;
            if (!special_hand_to_hand)
            {
                WearArmor(def, net, struck);
            }

            // A defended blow still reports break_flag, since the weapon wore before the defence
            // check.
            Message = new BlowMessage(struck ? BlowLine.ShieldBlocks : BlowLine.Parried, sound_chance, 0, break_flag);
            Block(def);
            return true;
        }

        if (!special_hand_to_hand)
        {
            WearArmor(def, net, false);
        }

        if (weapon_special != 0)
        {
            net += Dice(new Dice(2, weapon_special, 0));
            Practice(att, CriticalChance, random.Next(2) + 1, def);
        }
        else if (wpn.Skill != 0)
        {
            Practice(att, wpn.Skill, random.Next(2) + 1, def);
        }

        if (mode == ModeOffHand)
        {
            Practice(att, 8, random.Next(2) + 1, def);
        }

        if (!special_hand_to_hand)
        {
            net = Bonuses(att, def, net, alive, wAtt, wDef);
        }

        // This returns true with NoDamage, still carrying whether the weapon broke.
        if (net <= 0)
        {
            Message = new BlowMessage(BlowLine.NoDamage, -1, 0, break_flag);
            return true;
        }

        if ((wAtt.AiFlags & TrainingSpecies) != 0)
        {
            seams.RevealFromShadow(att, def);
        }

        if ((wDef.AiFlags & TrainingSpecies) != 0)
        {
            seams.RevealFromShadow(def, att);
        }

        // Only natural attacks carry the drain into Hurt. The flag is cleared right after, so no
        // later hurt inherits it.
        flags.VampireDrain = special_hand_to_hand;
        bool fatal = steps.Hurt(def, net, att, sound, bonus);
        Message = new BlowMessage(fatal ? BlowLine.Hit : BlowLine.HitNothing, -1, net, break_flag);
        flags.VampireDrain = false;

        steps.SpecialAttacks(def, att, item, 0);

        if (wpn.Provokes == 2 && wDef.Species != 0 && wDef.Npc is not null)
        {
            seams.NpcReacts(def, att, 2, item);
        }

        // The follow-up is tried only after a main blow by a party member with a kind 0 weapon.
        if (mode == ModeMain && p is not null && wDef.DeathState < 3 && wpn.WeaponKind == 0)
        {
            OffHandFollows(att, def, p, weapon_special);
        }

        return true;
    }

    /// <summary>
    /// Weighs the weapon's heft against the defender's size: a weightless strike
    /// loses odds, a lighter weapon loses some unless the attacker is mighty, and
    /// a heavier one gains.
    /// </summary>
    private static int HeftAgainstSize(int acc, int heft, int size, short might)
    {
        if (heft <= 0)
        {
            // Accuracy 10 against size 2 with heft 0 falls to 4 for a mighty attacker and to 0
            // otherwise. With heft 2, size 3 gives 8 unless the attacker is mighty, and size 1
            // gives 12 unless might is negative.
            return acc - (might > 0 ? 3 * size : 5 * size);
        }

        if (size > heft)
        {
            return might > 0 ? acc : acc - 2;
        }

        if (size < heft && might >= 0)
        {
            return acc + 2;
        }

        return acc;
    }

    /// <summary>
    /// A thrown weapon's hit on its mark: the flight's record gives the weapon, its
    /// parry, its accuracy bonus, its heft and its damage. Returns 0 when the mark is
    /// gone, 2 when the missile hurt its mark or found it already dead, else 1.
    /// </summary>
    public int LandMissile(int att, int def, int hitMode, in MissileHit hit)
    {
        // Only this exit returns 0. Every other exit returns 1, or 2 once the mark was found dead
        // or hurt.
        if (def == NoDeed || table[def].InUse == 0)
        {
            return 0;
        }

        var wDef = table[def];
        if (att >= 0)
        {
            table[att].ActionTimer = 0;
        }

        _attacker = att;
        _defender = def;
        _weaponSlot = 0;
        Message = default(BlowMessage);
        if (att >= 0 && att < 6 && def >= 6 && wDef.Species != 0
            && wDef.DeathState == 0)
        {
            if (wDef.Npc is { } npc)
            {
                wDef.Npc = npc with { TalkingTo = (sbyte)att };
            }

            decisions.SetTarget(def, att, 1);
            seams.NpcReacts(def, att, 0, 0);
        }

        // hitMode 1 is always a miss and hitMode 2 always unhurt, decided before any roll.
        if (hitMode == 1)
        {
            Message = new BlowMessage(BlowLine.MissedByMode, -1, 0, false);
            return 1;
        }

        if (hitMode == 2 || wDef.DeathState is DeathStates.Stone or DeathStates.Dead
            || Invulnerable(def, 0))
        {
            Message = new BlowMessage(BlowLine.Unhurt, random.Next(2) + 1, 0, false);
            seams.Sound(sounds.Armor[random.Next(9)], def);
            return 1;
        }

        if (att < 0)
        {
            Message = new BlowMessage(BlowLine.Miss, -1, 0, false);
            return 1;
        }

        var wAtt = table[att];
        int sound = sounds.Hit[random.Next(CriticalChance)];
        bool alive = false;
        int crit = 0;
        if (def >= 6 && wDef.Type is { } m)
        {
            switch (m.Class)
            {
                case ClassStoneA or ClassStoneB:
                    sound = sounds.HitStone[random.Next(3)];
                    break;

                case ClassGhostA or ClassGhostB:
                    sound = sounds.HitGhost[random.Next(3)];
                    alive = true;
                    break;
            }

            crit = m.Size;
        }

        var wpn = items[hit.Item];
        int weapon_special = 0, sound_chance = 0, special = 0;
        switch (wpn.WeaponKind)
        {
            case 0:
                if ((wpn.StyleB & StyleClaw) != 0 || (wpn.StyleA & StylePunch) != 0)
                {
                    sound = sounds.HitPunch[random.Next(3)];
                }

                if ((wpn.StyleA & (StylePunch | StyleKick)) != 0)
                {
                    weapon_special = att >= 6 ? wAtt.Type?.Skill ?? 0 : party[att].SkillLevel(Skill.KungFu);
                }

                sound_chance = random.Next(2);
                break;

            case 1:
                special = 2;
                sound_chance = random.Next(2) + 1;
                sound = 9;
                break;

            case 2:
                special = 3;
                sound_chance = random.Next(2) + 1;
                sound = 9;
                break;
        }

        int null_chance = 0;
        if (!seams.WeaponReaches(att, def, hit.Item))
        {
            // Kinds 1 and 2 both set special for a missile, so either may fly beyond reach at a
            // penalty.
            if (special == 0)
            {
                Message = new BlowMessage(BlowLine.OutOfReach, -1, 0, false);
                return 1;
            }

            null_chance = X87.Chop(((double)PartyOrders.Distance(world.CreatureObjects[att].CollisionBase,
                    world.CreatureObjects[def].CollisionBase) - wpn.Reach) * (double)ReachScale);
        }

        if (wDef.HitPoints <= 0)
        {
            Message = new BlowMessage(BlowLine.AlreadyDead, -1, 0, false);
            seams.Sound(DeadSound, def);
            return 2;
        }

        int accuracy = wAtt.Accuracy + hit.Accuracy;
        if (crit != 0)
        {
            accuracy = HeftAgainstSize(accuracy, hit.Heft, crit, wAtt.Might);
        }

        if (weapon_special != 0)
        {
            accuracy += weapon_special;
        }
        else if (wpn.Skill > 0 && att < 6)
        {
            accuracy += party[att].SkillLevel((Skill)wpn.Skill);
        }

        int strength = 0;
        if (att < 6 && wpn.StrengthNeeded != 0)
        {
            strength = wAtt.Strength - wpn.StrengthNeeded;
            if (strength > 0)
            {
                strength = 0;
            }

            accuracy += strength;
        }

        accuracy += wAtt.Might;
        accuracy += NaturalLeader(att);
        accuracy -= null_chance;

        // Blinded costs CRITICAL_CHANCE, then frightened.
        if (wAtt.Afflictions[Affliction.Blinded] != 0)
        {
            accuracy -= CriticalChance;
        }
        else if (wAtt.Afflictions[Affliction.Frightened] != 0)
        {
            accuracy -= 2;
        }

        int to_hit;
        if (wDef.Afflictions[Affliction.Asleep] != 0
            || wDef.Afflictions[Affliction.Paralyzed] != 0
            || wDef.DeathState != 0)
        {
            accuracy += CriticalChance;
            to_hit = 0;
        }
        else if (wDef.Afflictions[Affliction.Blinded] != 0)
        {
            accuracy += 8;
            to_hit = -1;
        }
        else if (wDef.Afflictions[Affliction.Frightened] != 0)
        {
            accuracy += 4;
            to_hit = -1;
        }
        else
        {
            to_hit = 1;
        }

        if ((wDef.AiFlags & 256) != 0)
        {
            accuracy -= 8;
        }
        else if ((wDef.AiFlags & TrainingSpecies) != 0)
        {
            accuracy -= 4;
        }

        int armor_value = wDef.ArmorClass + wDef.ArmorBonus;
        int shield = wDef.ShieldValue;

        int parry = 0;
        if (to_hit != 0)
        {
            parry = wDef.Defense;
            parry += to_hit > 0 || wDef.Agility <= 0 ? wDef.Agility : wDef.Agility / 2;
            if (seams.Traits.TraitUsable(def, 26))
            {
                parry += to_hit > 0 ? 4 : 2;
            }
        }

        if (def < 6)
        {
            parry -= 2 * seams.Encumbrance(def);
        }

        if (seams.Traits.HasTrait(att, 10) & alive)
        {
            accuracy += 3;
        }

        if (seams.Traits.HasTrait(att, 7))
        {
            accuracy += 3;
        }

        if (seams.Traits.HasTrait(att, 9))
        {
            accuracy += 2;
        }

        int parried = random.Next(20);
        if (parried == AlwaysMisses || parried != AlwaysHits && accuracy - parry <= parried)
        {
            Message = new BlowMessage(BlowLine.Miss, -1, 0, false);
            return 1;
        }

        int to_dodge = hit.Parry + weapon_special;
        if (parried == AlwaysMisses || parried != AlwaysHits
            && to_dodge + accuracy - armor_value - shield <= parried)
        {
            bool struck = shield > 0 && to_dodge + accuracy - armor_value > parried;
            Message = new BlowMessage(struck ? BlowLine.ShieldBlocks : BlowLine.Parried, sound_chance, 0, false);
            Block(def);
            return 1;
        }

        int damage = Dice(hit.Damage);
        int net = damage;
        if (strength < 0)
        {
            // Missiles take a third of the deficit instead of melee's half, and a surplus was
            // zeroed above rather than quartered.
            int half = Abs(strength) / 3;
            int ceil = damage / 2;
            net -= half > ceil ? ceil : half;
        }

        if (weapon_special != 0)
        {
            net += Dice(new Dice(2, weapon_special, 0));
            Practice(att, CriticalChance, random.Next(2) + 1, def);
        }
        else if (wpn.Skill != 0)
        {
            Practice(att, wpn.Skill, random.Next(2) + 1, def);
        }

        if (seams.Traits.HasTrait(att, 7))
        {
            net += net / 5 + 1;
        }

        if (seams.Traits.HasTrait(att, 10) & alive)
        {
            net += net / 5 + 1;
        }

        if (seams.Traits.HasTrait(def, 46))
        {
            int bonus = net / 5;
            net += random.Next(2) + bonus;
        }

        if (seams.Traits.HasTrait(def, 5))
        {
            int tax = net / 5;
            net -= random.Next(2) + tax;
        }

        if (seams.Traits.HasTrait(def, 45))
        {
            int cut = net / 5;
            net -= random.Next(2) + cut;
        }

        if (seams.Traits.HasTrait(def, 11))
        {
            net += net / 4 + 1;
        }

        // The shrunk foe takes twice the blow.
        if ((wDef.Status & 32) != 0)
        {
            net += net;
        }

        if (net <= 0)
        {
            Message = new BlowMessage(BlowLine.NoDamage, -1, 0, false);
            return 1;
        }

        flags.VampireDrain = false;
        bool fatal = steps.Hurt(def, net, att, sound, -1);
        Message = new BlowMessage(fatal ? BlowLine.Hit : BlowLine.HitNothing, -1, net, false);

        steps.SpecialAttacks(def, att, hit.Special, 1);

        // The attack line is logged only when Hurt already wrote a line for this landing.
        if (steps.HurtWroteLine())
        {
            var report = new FightReport(FightLine.Attack, def, att, 0, 0, -1, 0);
            seams.Log.Report(in report);
        }

        return 2;
    }

    /// <summary>
    /// The damage bonuses and the critical multiplier of a melee hit.
    /// </summary>
    private int Bonuses(int att, int def, int dmg, bool bane, Creature a, Creature d)
    {
        // Order matters here, because each quarter or fifth is taken of the total built so far.
        // Moving a flat bonus past them changes the result.
        if (seams.Traits.TraitUsable(att, 41))
        {
            dmg += random.Next(5) + 4;
        }

        if (seams.Traits.TraitUsable(att, 2))
        {
            dmg += dmg / CriticalChance + 1;
        }

        if (seams.Traits.TraitUsable(att, 11))
        {
            dmg += dmg / 4;
        }

        if (seams.Traits.TraitUsable(att, 10) & bane)
        {
            dmg += dmg / 5 + 1;
        }

        if (att < 6)
        {
            dmg += random.Next(party[att].SkillLevel(Skill.Gallantry) / 2);
        }

        if (def < 6)
        {
            dmg -= random.Next(party[def].SkillLevel(Skill.Leadership) / 2);
        }

        if (seams.Traits.TraitUsable(def, 11))
        {
            dmg += dmg / 4 + 1;
        }

        if (seams.Traits.HasTrait(def, 46))
        {
            int bonus = dmg / 5;
            dmg += random.Next(2) + bonus;
        }

        if (seams.Traits.HasTrait(def, 5))
        {
            int tax = dmg / 5;
            dmg -= random.Next(2) + tax;
        }

        if (seams.Traits.HasTrait(def, 45))
        {
            int cut = dmg / 5;
            dmg -= random.Next(2) + cut;
        }

        // Any of the next four sources sets the multiplier to one rather than adding to it; only
        // the AI flags with trait 15 add a second.
        int c = 0;
        if (seams.Traits.TraitUsable(att, 3) && random.Next(100) < CriticalChance)
        {
            c = 1;
        }

        if (seams.Traits.TraitUsable(def, 3) && random.Next(100) < CriticalChance)
        {
            c = 1;
        }

        if ((a.BlowFlags & 1) != 0)
        {
            c = 1;
        }

        if ((a.Status & 32) != 0)
        {
            c = 1;
        }

        if ((a.AiFlags & 384) != 0
            && seams.Traits.TraitUsable(att, 15))
        {
            ++c;
        }

        // The cap of three applies before a shrunk defender adds one more, so damage can reach
        // five times. A blow of 10 becomes 20 at c = 1 and 50 at c = 4.
        if (c > 3)
        {
            c = 3;
        }

        if ((d.Status & 32) != 0)
        {
            ++c;
        }

        return c == 0 ? dmg : dmg * (c + 1);
    }

    /// <summary>
    /// A weapon in the off hand may follow the main blow: when the roll beats the
    /// second-weapon skill plus the special, the follow-up is marked and a blow is
    /// queued at the same defender if nothing else is queued.
    /// </summary>
    private void OffHandFollows(int att, int def, PartyMember pc, int special)
    {
        short secondary = pc.Ready[1];
        if (secondary == -1)
        {
            return;
        }
        short offId = pc.Items[secondary].Id;
        if (offId <= 0 || items[offId].Category != 1 || items[offId].WeaponKind != 0)
        {
            return;
        }

        // The follow-up needs the roll to fall below the second-weapon level plus the special.
        if (random.Next(MostSkillLevel) >= pc.SkillLevel(Skill.SecondWeapon) + special)
        {
            return;
        }

        // The flag is set even when a deed is already queued; the blow itself is queued only into
        // an empty slot.
        table[att].BlowFlags |= FollowsOffHand;
        if (motion.ActionQueue[att].Action == NoDeed)
        {
            motion.ActionQueue[att] = new QueuedDeed(DeedBlow, (short)def, 0, 0);
        }
    }

    /// <summary>
    /// The absolute value.
    /// </summary>
    private static int Abs(int v) => v < 0 ? -v : v;

    /// <summary>
    /// The roll: `count` dice of `sides` faces plus `bonus`.
    /// </summary>
    private int Dice(Dice dice)
    {
        int total = dice.Bonus;
        // A count of zero or less yields the bonus alone.
        for (int i = dice.Count; i > 0; --i)
        {
            total += random.Next(dice.Sides) + 1;
        }

        return total;
    }

    /// <summary>
    /// Whether the creature shrugs off the blow: the guardian and the warden until
    /// their kill flags open them, and the hard to hit unless a magic class creature
    /// meets a magical weapon.
    /// </summary>
    public bool Invulnerable(int mon, int kind)
    {
        var wMon = table[mon];

        if (wMon.Species == QuestGuardian && flags.KillFlags[GuardianFlag] == 0)
        {
            return true;
        }

        if (wMon.Species == QuestWarden)
        {
            if (flags.KillFlags[WardenFlag] == 0)
            {
                return true;
            }

            if (wMon.HitPoints < WardenHitPoints)
            {
                // Land checks the death state before calling this, so a warden already Collapsing
                // or Dead is not revived here. A live warden with fewer than 1000 points is put
                // back to 1000 before the blow's damage.
                wMon.DeathState = DeathStates.Alive;
                wMon.HitPoints = WardenHitPoints;
            }
        }

        if ((wMon.AiFlags & 4) != 0)
        {
            // With AI bit 4 set, only a creature of MagicClass met by a Magical bonus can be hurt.
            // LandMissile passes 0 as kind, so such creatures always shrug off missiles.
            return wMon.Type is not { Class: MagicClass } || kind != Magical;
        }

        return false;
    }

    /// <summary>
    /// One point of accuracy when another party member who leads naturally is near
    /// a member who does not.
    /// </summary>
    public int NaturalLeader(int member)
    {
        if (member is < 0 or >= 6)
        {
            return 0;
        }

        if (seams.Traits.TraitUsable(member, 64))
        {
            return 0;
        }

        foreach (int slot in world.Party)
        {
            // Only another member's usable trait counts, so a leader gives nothing to itself.
            if (slot != member && seams.Traits.TraitUsable(slot, 64))
            {
                float d = PartyOrders.Distance(world.CreatureObjects[member].CollisionBase,
                    world.CreatureObjects[slot].CollisionBase);
                if (X87.BitsBelow(d, LeaderReach))
                {
                    return 1;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// The wear roll and the condition arithmetic: a worn item loses condition,
    /// and breaks once it would fall to half of its full condition. Returns whether
    /// the item broke.
    /// </summary>
    private bool Wear(int member, int slot, InventoryItem it, int full, int against)
    {
        int chance = it.Toughness;
        int miss = random.Next(WearRoll);
        if (miss < chance + WearFloor)
        {
            return false;
        }

        // The roll must reach toughness plus WearFloor for any wear, so toughness 20 needs 320 or
        // more. The loss then shrinks by toughness: against 9 rolls 0 to 4, which times 80/100 is
        // at most 3.
        int spent = random.Next(against / 3 + 2) * (100 - chance) / 100;
        // The item breaks instead of wearing once the loss would bring it to half its full
        // condition or lower. Full 60, condition 32 and a loss of 3 leave 29, which is not above
        // 30, so it breaks.
        if (full / 2 < it.Condition - spent)
        {
            it.Condition -= (short)spent;
            return false;
        }

        seams.BreakItem(member, slot);
        return true;
    }

    /// <summary>
    /// A blow wears a party member's worn body armour, or the shield when it was
    /// the shield that turned it. Returns whether the item broke.
    /// </summary>
    public bool WearArmor(int def, int dmg, bool byShield)
    {
        if (dmg <= 0 || def >= 6)
        {
            return false;
        }

        if (byShield && table[def].ShieldValue == 0)
        {
            return false;
        }

        var pc = party[def];
        var marks = new List<int>();
        // For the shield the loop stops at the first worn category 4 item. For body armour it
        // gathers every worn category 3 piece, and one is picked at random below.
        for (int a = 0; a < PackSlots && (!byShield || marks.Count <= 0); ++a)
        {
            var it = pc.Items[a];
            if (it.Id == 0
                || items[it.Id].Category != (byShield ? 4 : 3) || (it.Flags & 1) == 0)
            {
                continue;
            }

            marks.Add(a);
        }

        if (marks.Count == 0)
        {
            return false;
        }

        int slot = marks[random.Next(marks.Count)];
        var mark = pc.Items[slot];
        var kind = items[mark.Id];
        int full = kind.Durability.Count * kind.Durability.Sides + kind.Durability.Bonus;
        // The damage dealt stands in as Wear's against value, so a 9 point blow rolls its loss
        // from 0 to 4.
        return full > 0 && Wear(def, slot, mark, full, dmg);
    }

    /// <summary>
    /// The defender's block: an idle or waiting creature readies and plays its block
    /// animation, and the armour sounds.
    /// </summary>
    public void Block(int mon)
    {
        var wDef = table[mon];
        if (wDef.Action is (ushort)CreatureAction.Ready or (ushort)CreatureAction.Waiting)
        {
            wDef.Action = (ushort)CreatureAction.Ready;
            wDef.ActionArg = 0;
            wDef.ActionAnimation = (short)seams.Animations.ReadyAnimation(mon, 47);
            int block = seams.Animations.BlockAnimation(mon, 85);
            int sound = wDef.ActionAnimation;
            // Without a block animation, the ready animation plays instead with no sound.
            if (!seams.Animations.HasAnimation(mon, block))
            {
                block = wDef.ActionAnimation;
                sound = -1;
            }

            seams.Animations.PlayAnimation(mon, block, sound, -1, -1);
            seams.StateTold(mon);
        }

        // The armour sound plays whether or not the creature was idle.
        seams.Sound(sounds.Armor[random.Next(9)], mon);
    }

    /// <summary>
    /// Adds skill points to a party member's skill that is not yet at its highest.
    /// </summary>
    public void Train(int member, int skill, int amount)
    {
        if (member is < 0 or >= 6 || amount == 0)
        {
            return;
        }

        var pc = party[member];
        // A skill at the highest level, or with no points yet, is left alone.
        if (pc.BaseSkillLevel(skill) >= MostSkillLevel || pc.SkillPoints[skill] <= 0)
        {
            return;
        }

        if (seams.Traits.HasTrait(member, 35))
        {
            amount += amount / 4;
        }

        pc.SkillPoints[skill] += (short)amount;
        seams.SkillTold(member, skill);
    }

    /// <summary>
    /// Adds practice to a party member's skill, as long as the foe's level still
    /// has something to teach.
    /// </summary>
    public void Practice(int member, int skill, int amount, int foe)
    {
        if (member is < 0 or >= 6 || foe == NoDeed || amount <= 0)
        {
            return;
        }

        var pc = party[member];
        if (pc.BaseSkillLevel(skill) >= MostSkillLevel)
        {
            return;
        }

        if (table[foe].Type is not { } m)
        {
            return;
        }

        // The foe teaches only up to half its level plus one, so a level 8 foe stops practice once
        // the skill reaches 5.
        int cap = m.Level / 2 + 1;
        if (pc.SkillPoints[skill] <= 0 || pc.SkillLevel((Skill)skill) >= cap)
        {
            return;
        }

        // The trait adds a quarter, rounded down, so 4 points become 5.
        if (seams.Traits.HasTrait(member, 35))
        {
            amount += amount / 4;
        }

        pc.SkillPoints[skill] += (short)amount;
        seams.SkillTold(member, skill);
    }

    /// <summary>
    /// What a thrown weapon carries into its landing: the weapon's item kind, its
    /// special, its parry, the accuracy bonus, its heft and its damage.
    /// </summary>
    public readonly record struct MissileHit(int Item, int Special, int Parry, int Accuracy, int Heft,
        Dice Damage);
}
