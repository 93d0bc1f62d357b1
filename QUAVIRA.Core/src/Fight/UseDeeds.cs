/*
 * Carries out three kinds of actions: using a carried item, performing a special deed, and
 * smashing a crate. Each one checks its preconditions, writes the actor's action state, chooses
 * and plays an animation, queues sounds or deeds, and reports a log line. Every entry point except
 * Smash returns early unless the actor is idle (Action 0 or 1). Indices below 6 are party members,
 * whose inventory slots, fatigue and skills come from the party; higher indices are creatures,
 * whose CurrentItem is an item kind. Spell casting, lock picking, item removal, prop replacement
 * and crate treasure go through the deed seams, and StartSmash queues the crate deed that Smash
 * carries out.
 */
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Use an item and the special deeds.
/// </summary>
public sealed class UseDeeds
{
    const int NoSlot = -1;
    const int UseSequence = 105, PickSequence = 171, WeaponUseSequence = 110;
    const int SwingVariants = 50, SwingVariantCount = 3;
    const int UseGagMessage = 201;
    const short ScrollCategory = 15, CharmCategory = 6;
    const int NeverUsedUp = 442, KeepsSpellA = 196, KeepsSpellB = 204;
    const int ScrollLevelWithoutSpell = 3;
    const int MonsterSpells = 1000;
    const int FailedUseSound = 606;
    const byte UsePlain = 1, UseGift = 2, UsePick = 3;
    const int GiftNpcAct = 2;
    const float WaitScale = 0.0001f;
    const int NoSmashSound = 0, SmashSound = 579;
    const double CrashHeight = 512;
    const int CrashA = 2, CrashB = 19, CrateSpell = 74;

    readonly CreatureTable table;
    readonly ObjectWorld world;
    readonly Party party;
    readonly IReadOnlyList<ItemKind> items;
    readonly IReadOnlyList<SpellFacts> spells;
    readonly FightRules rules;
    readonly AttackQueue queue;
    readonly CharacterSheet sheet;
    readonly KillBookkeeping bookkeeping;
    readonly SpellRules spellRules;
    readonly GameRandom random;
    readonly IFightSeams seams;
    readonly IFightDeedSeams deeds;

    public UseDeeds(CreatureTable table, ObjectWorld world, Party party,
        IReadOnlyList<ItemKind> items, IReadOnlyList<SpellFacts> spells,
        FightRules rules, AttackQueue queue, CharacterSheet sheet,
        KillBookkeeping bookkeeping, SpellRules spellRules, GameRandom random,
        IFightSeams seams, IFightDeedSeams deeds)
    {
        this.table = table;
        this.world = world;
        this.party = party;
        this.items = items;
        this.spells = spells;
        this.rules = rules;
        this.queue = queue;
        this.sheet = sheet;
        this.bookkeeping = bookkeeping;
        this.spellRules = spellRules;
        this.random = random;
        this.seams = seams;
        this.deeds = deeds;
    }

    /// <summary>
    /// Member/creature USE_DEED and ST_USING.
    /// </summary>
    public void Use(int mon, int target)
    {
        if (mon < 0 || target == NoSlot)
            return;
        Creature c = table[mon];
        // Only an idle actor holding an item may use it, and rules.Spoiled with the gag message
        // can still veto the use.
        if ((c.Action != 0 && c.Action != 1) || c.CurrentItem == NoSlot || rules.Spoiled(mon, UseGagMessage))
            return;
        bool water = false;
        bool fail = false;
        int item;
        int itemSlot = 0;
        int spell;

        // Party members (indices 0 to 5) address an inventory slot; the spell comes from that
        // slot, and using the item may spend a charge.
        if (mon < 6)
        {
            PartyMember member = party[mon];
            itemSlot = c.CurrentItem;
            item = member.Items[itemSlot].Id;
            if (item == 0)
                return;
            spell = spellRules.ItemSpell(member.Items[itemSlot].Spell);
            // Scrolls and the NeverUsedUp item never spend charges; a charm also keeps its charge
            // when the member's trait 33 is usable and random.Next(2) is nonzero.
            bool consumed = items[item].Category != ScrollCategory && item != NeverUsedUp;
            if (items[item].Category == CharmCategory && sheet.TraitUsable(mon, 33) && random.Next(2) != 0)
                consumed = false;
            // A slot with zero charges is used without being spent. When the last charge goes, an
            // item whose spell came from the slot rather than its kind, or either KeepsSpell item,
            // loses only its spell; any other item is removed through ItemGone.
            if (consumed && member.Items[itemSlot].Charges > 0)
            {
                member.Items[itemSlot].Charges--;
                if (member.Items[itemSlot].Charges == 0)
                {
                    if ((spell > 0 && items[item].Spell == 0) || item == KeepsSpellA || item == KeepsSpellB)
                        member.Items[itemSlot].Spell = 0;
                    else
                        deeds.ItemGone(mon, itemSlot);
                }
            }
        }
        else
        {
            // For creatures CurrentItem is the item kind itself, so itemSlot stays 0 and nothing
            // is consumed.
            item = c.CurrentItem;
            spell = spellRules.ItemSpell(items[item].Spell);
        }

        ItemKind data = items[item];
        // Animation falls back in order: the use sequence, then the pick sequence for lock picks,
        // or the weapon sequence for category 1 items without flag 32 (110 - 110 + 1 = 1). If the
        // chosen one is missing, a random swing among three variants from 50 is tried, and finally
        // ready animation 47.
        rules.Animation = deeds.Animations.UseAnimation(mon, UseSequence);
        if (data.UseKind == UsePick)
            rules.Animation = deeds.Animations.UseAnimation(mon, PickSequence);
        else if (data.Category == WeaponUseSequence - 110 + 1 && (data.Flags & 32) == 0)
            rules.Animation = deeds.Animations.UseAnimation(mon, WeaponUseSequence);
        if (!seams.Animations.HasAnimation(mon, rules.Animation))
        {
            rules.Animation = seams.Animations.AnimationVariant(mon, SwingVariants, SwingVariantCount) + SwingVariants;
            rules.Animation = seams.Animations.SwingAnimation(mon, rules.Animation);
            if (!seams.Animations.HasAnimation(mon, rules.Animation))
                rules.Animation = seams.Animations.ReadyAnimation(mon, 47);
        }

        // While submerged, a spell with flag 4 is turned on the user and one with flag 2 fails;
        // spells numbered 1000 and up skip this check.
        bool submerged = (c.Flags2 & MoveFlags2.Submerged) != 0;
        if (spell > 0 && spell < MonsterSpells && submerged)
        {
            byte f = spells[spell].Flags;
            if ((f & 4) != 0) water = true;
            else if ((f & 2) != 0) fail = true;
        }
        // Scrolls always fail underwater, overriding any turn onto the user, and members also take
        // the reading check, which can fail on its own.
        if (data.Category == ScrollCategory)
        {
            if (submerged)
            {
                water = false;
                fail = true;
            }
            if (mon < 6)
                fail |= ReadScroll(mon, c, spell);
        }

        UseLine line = UseLine.Used;
        if (fail)
        {
            // A failed use puts the actor in action 12 and holds its phase clock at no less than
            // ActionTimeOf(mon) * PhaseMultiplier * 0.0001, never shortening a longer wait. It
            // then plays the animation, queues the failure sound and reports Failed.
            c.Action = (ushort)(c.ActionArg = 12);
            c.Gait = 0;
            uint time = (uint)X87.Chop(rules.ActionTimeOf(mon) * (rules.PhaseMultiplier * WaitScale));
            if (c.PhaseClock < time)
                c.PhaseClock = time;
            c.ActionAnimation = (short)rules.Animation;
            seams.Animations.PlayAnimation(mon, rules.Animation, seams.Animations.ReadyAnimation(mon, 47));
            queue.AddSound(mon, rules.Animation, target, FailedUseSound);
            deeds.Log.UseReport(mon, item, itemSlot, UseLine.Failed);
            return;
        }

        if (water)
            target = mon;
        // Action 4 keeps the current item (a slot for members, a kind for creatures) in Gait.
        c.Action = (ushort)(c.ActionArg = 4);
        c.Gait = (short)c.CurrentItem;
        c.ActionAnimation = (short)rules.Animation;
        seams.Animations.PlayAnimation(mon, rules.Animation, seams.Animations.ReadyAnimation(mon, 47));

        // A spell replaces the item's own effect, so a pick item with a spell never picks, while
        // gift items still reach the NPC reaction after casting. UseKind 0 without a spell keeps
        // the Used line, and kinds above 3 report Other.
        bool plain = data.UseKind > 0;
        if (spell > 0)
        {
            deeds.CastSpell(spell, mon, target);
            plain = false;
        }
        if (plain || data.UseKind == UseGift)
        {
            switch (data.UseKind)
            {
                case UsePlain:
                    line = UseLine.Plain;
                    break;
                case UseGift:
                    // The gift counts only for a target slot that is in use, has a species and
                    // carries NPC data.
                    if (target != NoSlot && table[target].InUse != 0 && table[target].Species != 0 && table[target].Npc.HasValue)
                        bookkeeping.NpcReacts(target, mon, GiftNpcAct, item);
                    break;
                case UsePick:
                    // Lock picking reports its own line and returns before the final report;
                    // strength is StrengthNeeded plus the member's Traps and Locks skill, and
                    // creatures add 0.
                    deeds.Log.UseReport(mon, item, itemSlot, UseLine.Pick);
                    int skill = mon < 6 ? party[mon].SkillLevel(Skill.TrapsAndLocks) : 0;
                    deeds.PickLock(mon, target, data.StrengthNeeded + skill);
                    return;
                default:
                    line = UseLine.Other;
                    break;
            }
        }
        deeds.Log.UseReport(mon, item, itemSlot, line);
    }

    /// <summary>
    /// Scroll skill check and MUSIC fatigue.
    /// </summary>
    bool ReadScroll(int mon, Creature c, int spell)
    {
        // Fatigue grows by random.Next(10) + level * 5, where level is the spell's level, or 3
        // when there is no spell below 1000; a level 4 spell adds 20 plus the roll. It is capped
        // at FatigueLimit and copied to the member. The read fails when random.Next(FatigueLimit)
        // falls below the new fatigue, so tired readers fail more often, or when Music skill is
        // below the spell level.
        PartyMember pc = party[mon];
        int level = ScrollLevelWithoutSpell;
        bool unable = false;
        if (spell > 0 && spell < MonsterSpells)
        {
            level = spells[spell].Level;
            if (pc.SkillLevel(Skill.Music) < level)
                unable = true;
        }
        c.Fatigue += (short)(random.Next(10) + level * 5);
        if (c.Fatigue > pc.FatigueLimit)
            c.Fatigue = pc.FatigueLimit;
        pc.Fatigue = c.Fatigue;
        return random.Next(pc.FatigueLimit) < c.Fatigue || unable;
    }

    /// <summary>
    /// SPECIAL_DEED and ST_SPECIAL_USE.
    /// </summary>
    public void SpecialDeed(int mon, int target, int deed)
    {
        // target is compared with NoSlot before it indexes the table.
        if (mon < 0 || target == NoSlot || table[target].InUse == 0)
            return;
        Creature c = table[mon];
        if (c.Action != 0 && c.Action != 1)
            return;
        int spell;
        bool water;
        // Each deed maps to a fixed spell and base animation, and any other deed value does
        // nothing. Water marks the deeds that are resisted while submerged, so Wish ignores
        // submersion.
        switch ((SpecialDeed)deed)
        {
            case global::QUAVIRA.Core.Fight.SpecialDeed.Heal:
                spell = 1004; rules.Animation = 102; water = true; break;
            case global::QUAVIRA.Core.Fight.SpecialDeed.Wish:
                spell = 1006; rules.Animation = 100; water = false; break;
            case global::QUAVIRA.Core.Fight.SpecialDeed.Regenerate:
                spell = 1028; rules.Animation = 102; water = true; break;
            default:
                return;
        }
        rules.Animation = deeds.SpellAnimation(mon, rules.Animation);
        water = water && (c.Flags2 & MoveFlags2.Submerged) != 0;
        // Party members gain random.Next(10) + 10 fatigue, capped at their limit, and resist when
        // a roll below FatigueLimit lands under it.
        if (mon < 6)
        {
            PartyMember pc = party[mon];
            c.Fatigue += (short)(random.Next(10) + 10);
            if (c.Fatigue > pc.FatigueLimit)
                c.Fatigue = pc.FatigueLimit;
            pc.Fatigue = c.Fatigue;
            if (random.Next(pc.FatigueLimit) < c.Fatigue)
                water = true;
        }
        if (water)
        {
            // The resisted path mirrors a failed use: action 12, a phase clock held at the
            // computed wait, the failure sound, and a Resisted report.
            c.Action = (ushort)(c.ActionArg = 12);
            c.Gait = 0;
            uint time = (uint)X87.Chop(rules.ActionTimeOf(mon) * (rules.PhaseMultiplier * WaitScale));
            if (c.PhaseClock < time)
                c.PhaseClock = time;
            c.ActionAnimation = (short)rules.Animation;
            seams.Animations.PlayAnimation(mon, rules.Animation, seams.Animations.ReadyAnimation(mon, 47));
            queue.AddSound(mon, rules.Animation, target, FailedUseSound);
            deeds.Log.SpecialDeedReport(mon, deed, SpecialDeedLine.Resisted);
            return;
        }
        // Action 3 keeps the spell id in Gait; the creature's sound 8 is queued only when
        // positive.
        c.Action = (ushort)(c.ActionArg = 3);
        c.Gait = (short)spell;
        c.ActionAnimation = (short)rules.Animation;
        seams.Animations.PlayAnimation(mon, rules.Animation, seams.Animations.ReadyAnimation(mon, 47));
        int sound = seams.CreatureSound(mon, 8);
        if (sound > 0)
            queue.AddSound(mon, rules.Animation, target, sound);
        deeds.CastSpell(spell, mon, target);
        deeds.Log.SpecialDeedReport(mon, deed, SpecialDeedLine.Cast);
    }

    /// <summary>
    /// SMASH_CRATE and ST_SMASH_CRATE.
    /// </summary>
    public void Smash(int attacker, int target)
    {
        if (attacker == NoSlot || table[attacker].InUse == 0)
            return;
        // The target is an object reference whose Index keys the terrain objects; a missing or
        // unsmashable prop ends the call.
        int clobber = ObjectRef.Of(target).Index;
        if (!world.TerrainObjects.TryGetValue(clobber, out WorldObject? crate))
            return;
        SmashProp data = deeds.PropAt(clobber);
        if (!data.Smashable)
            return;
        // The crash sound plays 512 units above the crate, chosen between two sounds by
        // random.Next(2).
        Vec3 top = crate.Position with { Y = (float)(crate.Position.Y + CrashHeight) };
        int sound = random.Next(2) != 0 ? CrashA : CrashB;
        deeds.SmashSound(sound, target, top);
        deeds.Log.SmashReport(attacker, clobber);
        if (data.Effect != 0)
            deeds.CrateEffect(data.Effect, crate.Position, top);
        // Props numbered 13 and 14 pass 75 instead of CrateSpell (74) to CrateTreasure, which is
        // called last, after the prop is removed and its replacement loaded.
        bool shower = data.Number != 13 && data.Number != 14;
        deeds.PropRemoved(clobber);
        // PropTold is called only when loading the replacement returns a slot.
        if (deeds.LoadProp(clobber, data.Replacement) != NoSlot)
            deeds.PropTold(clobber);
        deeds.CrateTreasure(attacker, target, shower ? CrateSpell : 75);
    }

    public void StartSmash(int mon, int target)
    {
        // The same existence and smashable checks run before any state is set; Smash checks them
        // again on its own.
        int clobber = ObjectRef.Of(target).Index;
        if (!world.TerrainObjects.ContainsKey(clobber) || !deeds.PropAt(clobber).Smashable)
            return;
        Creature c = table[mon];
        if (c.Action != 0 && c.Action != 1)
            return;
        rules.Animation = seams.Animations.ReadyAnimation(mon, 47);
        // The queued sound is either NoSmashSound (0) or 579, chosen by random.Next(2).
        int sound = random.Next(2) != 0 ? NoSmashSound : SmashSound;
        rules.Animation = seams.Animations.SwingAnimation(mon, SwingVariants);
        if (!seams.Animations.HasAnimation(mon, rules.Animation))
            rules.Animation = seams.Animations.ReadyAnimation(mon, 47);
        // Action 10 commits the swing; the crate deed carrying CrateSpell and the sound are queued
        // on the same animation.
        c.Action = (ushort)(c.ActionArg = 10);
        c.Gait = 0;
        c.ActionAnimation = (short)rules.Animation;
        seams.Animations.PlayAnimation(mon, rules.Animation, seams.Animations.ReadyAnimation(mon, 47));
        queue.AddDeed(mon, rules.Animation, target, CrateSpell, 0);
        queue.AddSound(mon, rules.Animation, target, sound);
    }
}
