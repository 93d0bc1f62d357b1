/*
 * Carries out three deeds against the creature table: stealing, hiding and revealing. StartTheft
 * checks only the thief, plays an animation and queues deed 0x22 on the attack queue. The theft
 * itself happens later in Steal. Steal works out a percentage chance, takes one roll from the
 * shared GameRandom, and hands off to one of three take routines: one for a party member victim
 * (index below 6), one for a creature with nonzero Species, and one for any other creature. Those
 * routines share DrawSlot, Take and Missed. Hide and Reveal set and clear AiFlags bits and fade
 * the sprite through the deed seam.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

// The character-dependent deeds: stealing, hiding, and revealing. Steal finds the victim's things,
// rolls the thief's skills against his, and decides what the theft turned up (pocket, stock, or
// loot); the rolls draw from the same generator the rest of the fight uses.
public sealed class Deeds(CreatureTable table, ObjectWorld world, Party party, IReadOnlyList<ItemKind> items,
    FightRules rules, AttackQueue queue, BlowLanding landing, CharacterSheet sheet, KillBook book,
    KillBookkeeping bookkeeping, CreatureDecisions decisions, GameRandom random, IFightSeams seams, IFightDeedSeams deeds)
{
    private CreatureTable Table => table;
    private ObjectWorld World => world;
    private Party Party => party;
    private IReadOnlyList<ItemKind> Items => items;
    private FightRules Rules => rules;
    private AttackQueue Queue => queue;
    private BlowLanding Landing => landing;
    private CharacterSheet Sheet => sheet;
    private KillBook Book => book;
    private KillBookkeeping Bookkeeping => bookkeeping;
    private CreatureDecisions Decisions => decisions;
    private GameRandom Random => random;
    private IFightSeams Seams => seams;
    private IFightDeedSeams DeedSeams { get; } = deeds;

    /// <summary>
    /// Serves as the marker for no target, no free slot and no drawn slot, and fills unused
    /// animation and report arguments.
    /// </summary>
    private const int Everyone = -1;
    private const int StealSequence = 0xaa;
    private const int SwingVariants = 50;                                                     // 0x32
    private const int SwingVariantCount = 3;                                                  // 0x03
    private const int StealGagMessage = 0xca;                                                 // 0xca

    private const int FadeOut = 0x01;                                                         // 0x01
    private const int FadeIn = -1;                                                            // 0xffffffff
    private const int HiddenFade = 6;                                                         // 0x06
    private const int FadePeriod = 0x1f4;                                                     // 0x1f4
    private const int LightDimmedBit = 0x08;                                                  // 0x08

    private const int FighterRoles = 3;                                                       // 0x03
    private const int ThiefClass = 3;                                                         // 0x03
    private const int RangerClass = 5;                                                        // 0x05
    private const int BardClass = 10;                                                         // 0x0a
    private const int WaryKind = 3;                                                           // 0x03
    private const int HideFloor = 5;                                                          // 0x05
    private const int HideCeiling = 95;                                                       // 0x5f
    private const int StealFloor = 2;                                                         // 0x02
    private const int StealCeiling = 95;                                                      // 0x5f
    private const float StealReach = 1536f;
    /// <summary>
    /// Slot counts that DrawSlot picks from: a member's pack, a creature's NPC stock, and a
    /// creature's loot.
    /// </summary>
    private const int PackSlots = 56;                                                         // 0x38
    private const int NpcStockSlots = 8;
    private const int LootSlots = 4;
    /// <summary>
    /// CannotBeStolen and QuestCategory are tested on the item kind. Bulky is tested on the pack
    /// slot's flags and on the item kind. BoundToOwner is tested only on the pack slot.
    /// </summary>
    private const short CannotBeStolen = 0x1000;                                              // 0x1000
    private const short Bulky = 0x01;                                                         // 0x0001
    private const short QuestCategory = 0x0d;                                                 // 0x0d
    private const byte BoundToOwner = 0x08;                                                   // 0x08
    private const int GiveFromTheft = 2;
    private const int StolenNpcAct = 3;                                                       // 0x03
    private const int EnchantShadow = 3;                                                      // 0x03

    private const float HideWaitScale = 0.0001f;
    private const int StealthAbility = 6;                                                     // 0x06

    /// <summary>
    /// Goes ahead only if the thief's Action is 0 or 1, AiFlags bit 0x02000000 is clear,
    /// Rules.Spoiled allows it, and the target is in use. If the creature has no steal animation, a
    /// swing is used instead, picked from three variants that start at 50.
    /// </summary>
    public void StartTheft(int mon, int target)
    {
        if (mon < 0 || target == Everyone || Table[target].InUse == 0) return;
        Creature creature = Table[mon];
        if (creature.Action != 0 && creature.Action != 1) return;
        if ((creature.AiFlags & 0x0200_0000) != 0 || Rules.Spoiled(mon, StealGagMessage)) return;
        Rules.Animation = DeedSeams.Animations.StealAnimation(mon, StealSequence);
        if (!Seams.Animations.HasAnimation(mon, Rules.Animation))
        {
            Rules.Animation = Seams.Animations.AnimationVariant(mon, SwingVariants, SwingVariantCount)
                + SwingVariants;
            Rules.Animation = Seams.Animations.SwingAnimation(mon, Rules.Animation);
        }

        // Action 10 makes the Action check above refuse a second StartTheft until the action is
        // reset.
        creature.Action = 10;
        creature.ActionArg = 10;
        creature.Gait = 0x00;
        creature.ActionAnimation = (short)Rules.Animation;
        Seams.Animations.PlayAnimation(mon, Rules.Animation, Seams.Animations.ReadyAnimation(mon, 0x2f),
            Everyone, Everyone);

        // Queues deed 0x22 against the target, so the theft itself is resolved in Steal when the
        // queue reaches it.
        Queue.AddDeed(mon, Rules.Animation, target, 0x22, 0);
        // Tell reports only when its member argument is below 6, so only a party member thief gets
        // the Stealing line.
        Tell(DeedLine.Stealing, mon, mon);
    }

    // The 0x22 turn: the thief's sleight and eye against the victim's eye, his thief level against
    // the victim's (a thief as victim takes ten off, a ranger or a bard five), and then a draw from
    // the pack, the stock, or the loot.
    public void Steal(int thief, int victim)
    {
        // Only the controlling machine of a multiplayer game resolves thefts. The victim is
        // checked again here, as it was in StartTheft.
        if ((Book.MultiPlayer && !Book.Controller) || thief < 0 || victim == Everyone
            || Table[victim].InUse == 0) return;
        // The thief's action timer is reset before any refusal, so it is cleared whether or not
        // the theft goes ahead.
        Table[thief].ActionTimer = 0;
        if (victim >= 0 && victim < 6 && Book.PlayerReview[victim] != 0)
        {
            Tell(DeedLine.StealVictimBusy, thief, thief);
            return;
        }

        if (Table[victim].DeathState != 0)
        {
            Tell(DeedLine.StealVictimDown, thief, thief);
            return;
        }
        float distance = PartyOrders.Distance(world.CreatureObjects[thief].CollisionBase,
            world.CreatureObjects[victim].CollisionBase);
        // A victim that X87.BitsAbove reports as farther than StealReach is out of reach.
        if (X87.BitsAbove(distance, StealReach))
        {
            Tell(DeedLine.StealOutOfReach, thief, thief);
            return;
        }

        Creature thiefBody = Table[thief];
        Creature victimBody = Table[victim];
        // Example: Sleight 30 and Spot 20 against a victim Spot of 25 give 25. Trait 8 adds 15 for
        // the thief and takes 15 off for the victim.
        int chance = thiefBody.Sleight + (thiefBody.Spot - victimBody.Spot);
        if (Sheet.TraitUsable(thief, 8)) chance += 15;
        if (Sheet.TraitUsable(victim, 8)) chance -= 15;
        // These defaults stay in place for a monster thief with no Type: skill 1, thiefLevel 0.
        int skill = 1;
        int thiefLevel = 0;
        if (thief < 6)
        {
            PartyMember member = Party[thief];
            // For a member thief, skill is his thief class level and thiefLevel is his Pickpocket
            // level. A member whose class is the thief class gets 5 more.
            skill = CharacterSheet.ClassLevel(member, ThiefClass);
            thiefLevel = member.SkillLevel(Skill.Pickpocket);
            if (member.ClassCode == ThiefClass) chance += 5;
        }
        else if (thiefBody.Type is { } attacker)
        {
            // A monster thief uses its level as skill and half of it plus one as thiefLevel. For
            // example, level 7 gives 7 and 4.
            skill = attacker.Level;
            thiefLevel = skill / 2 + 1;
        }

        int victimClass;
        if (victim < 6)
        {
            PartyMember member = Party[victim];
            victimClass = CharacterSheet.ClassLevel(member, ThiefClass);
            // A thief-class victim takes 10 off the chance, and a ranger or bard takes 5 off. The
            // victim's Pickpocket level is then subtracted from thiefLevel, which can leave it at
            // zero or below.
            if (member.ClassCode == ThiefClass) chance -= BardClass;
            else if (member.ClassCode is RangerClass or BardClass) chance -= 5;
            thiefLevel -= member.SkillLevel(Skill.Pickpocket);
        }
        else
        {
            // A monster victim counts as class level 1 unless it has a Type. A wary type takes 25
            // off.
            victimClass = 1;
            if (victimBody.Type is { } defender)
            {
                victimClass = defender.Level;
                if (defender.Wariness == WaryKind) chance -= 25;
            }
        }

        // Each thiefLevel point is worth ten. Example: 25 plus 5 for a thief-class member is 30;
        // Pickpocket 3 against a monster adds 30, giving 60; thief level 6 against a level 4
        // victim adds (6-4)*2, giving 64. A thief at or below the victim's level loses 5 per level
        // of difference instead.
        chance += thiefLevel * BardClass;
        chance += skill > victimClass ? (skill - victimClass) * 2 : -(victimClass - skill) * 5;
        // One roll from 0 to 99 decides success and, after a failure, whether the victim notices.
        int roll = random.Next(100);
        // Only a monster thief needs a free slot of its own. A member thief receives the item
        // through GiveItem.
        int room = thief >= 6 ? FreeSlot(thiefBody) : Everyone;
        if (victim < 6) StealFromMember(thief, victim, thiefLevel, chance, roll, room);
        else if (victimBody.Species != 0) StealFromStock(thief, victim, thiefLevel, chance, roll, room);
        else StealFromLoot(thief, victim, thiefLevel, chance, roll, room);
    }

    /// <summary>
    /// Looks in the NPC stock when Species is nonzero and in the loot otherwise. Returns the first
    /// empty slot, or -1 when every slot is filled.
    /// </summary>
    private static int FreeSlot(Creature target)
    {
        short[] slots = target.Species != 0 ? target.NpcStock : target.Loot;
        for (int slot = 0; slot < slots.Length; slot++)
            if (slots[slot] == 0) return slot;

        return Everyone;
    }

    /// <summary>
    /// The skill argument is Steal's thiefLevel and is used as the number of draws. At 0 or less
    /// nothing is drawn, item stays 0, and the attempt goes to Missed.
    /// </summary>
    private void StealFromMember(int thief, int victim, int skill, int chance, int roll, int room)
    {
        PartyMember victimMember = Party[victim];
        int slot = DrawSlot(skill, PackSlots, s => victimMember.Items[s].Id != 0);
        int item = slot == Everyone ? 0 : victimMember.Items[slot].Id;
        if (item != 0)
        {
            // Bulky slots, unstealable kinds and quest items are never taken.
            if ((victimMember.Items[slot].Flags & Bulky) != 0 || (Items[item].Flags & CannotBeStolen) != 0
                || Items[item].Category == QuestCategory) item = 0;
            if (thief >= 6)
            {
                // A monster thief also can't take an item bound to its owner, or a bulky kind when
                // it has no free slot.
                if ((victimMember.Items[slot].Flags & BoundToOwner) != 0) item = 0;
                if ((Items[item].Flags & Bulky) != 0 && room == Everyone) item = 0;
            }
        }

        // Clamps the chance to 2..95. Example: a chance of -10 becomes 2, so a roll of 0 or 1
        // still succeeds when an item was found.
        chance = chance < StealFloor ? StealFloor : chance > StealCeiling ? StealCeiling : chance;
        if (item > 0 && chance > roll)
        {
            if (thief >= 6) Tell(DeedLine.StolenFromMember, thief, victim);
            // The slot is copied before ItemGone, so the record passed on to GiveItem is not lost
            // when the slot is removed.
            InventoryItem taken = victimMember.Items[slot].Copy();
            DeedSeams.ItemGone(victim, slot);
            Take(thief, victim, item, room, taken);
        }
        else Missed(thief, victim, chance, roll, npc: false);
    }

    /// <summary>
    /// Stock entries can be negative, and Positive takes the kind's magnitude. On success both the
    /// stock entry and its price are zeroed. A miss passes npc true so Missed can make the victim
    /// react.
    /// </summary>
    private void StealFromStock(int thief, int victim, int skill, int chance, int roll, int room)
    {
        short[] stock = Table[victim].NpcStock;
        int slot = DrawSlot(skill, NpcStockSlots, s => stock[s] != 0);
        int item = slot == Everyone ? 0 : Positive(stock[slot]);
        item = Unstealable(thief, item, room) ? 0 : item;
        chance = chance < StealFloor ? StealFloor : chance > StealCeiling ? StealCeiling : chance;
        if (item > 0 && chance > roll)
        {
            stock[slot] = 0;
            Table[victim].NpcPrices[slot] = 0;
            Take(thief, victim, item, room, taken: null);
        }
        else Missed(thief, victim, chance, roll, npc: true);
    }

    /// <summary>
    /// Works like the stock theft over four loot slots, which have no prices to clear.
    /// </summary>
    private void StealFromLoot(int thief, int victim, int skill, int chance, int roll, int room)
    {
        short[] loot = Table[victim].Loot;
        int slot = DrawSlot(skill, LootSlots, s => loot[s] != 0);
        int item = slot == Everyone ? 0 : Positive(loot[slot]);
        item = Unstealable(thief, item, room) ? 0 : item;
        chance = chance < StealFloor ? StealFloor : chance > StealCeiling ? StealCeiling : chance;
        if (item > 0 && chance > roll)
        {
            loot[slot] = 0;
            Take(thief, victim, item, room, taken: null);
        }
        else Missed(thief, victim, chance, roll, npc: false);
    }

    private static int Positive(short kind) => kind < 0 ? -kind : kind;

    /// <summary>
    /// The same exclusions as the pack check, without the slot-flag tests, because stock and loot
    /// entries are bare kind numbers.
    /// </summary>
    private bool Unstealable(int thief, int item, int room)
        => item > 0 && ((Items[item].Flags & CannotBeStolen) != 0 || Items[item].Category == QuestCategory
            || (thief >= 6 && (Items[item].Flags & Bulky) != 0 && room == Everyone));

    /// <summary>
    /// Draws with replacement, so one empty slot can be hit more than once. Example: 3 tries on a
    /// pack with 14 of 56 slots filled find an item with chance 1 - 0.75^3, about 58%.
    /// </summary>
    private int DrawSlot(int tries, int slots, System.Func<int, bool> holds)
    {
        while (tries > 0)
        {
            int slot = Random.Next(slots);
            if (holds(slot)) return slot;
            tries--;
        }

        return Everyone;
    }

    /// <summary>
    /// A member thief gets the item through GiveItem with the copied record, which is null for
    /// stock and loot, and practices skill 22 by 5 to 9. A monster thief puts it in its free slot,
    /// with a price from NpcPrice when it has a Species. When room is -1, no branch stores it.
    /// </summary>
    private void Take(int thief, int victim, int item, int room, InventoryItem? taken)
    {
        if (thief < 6)
        {
            DeedSeams.GiveItem(thief, item, GiveFromTheft, taken);
            Landing.Practice(thief, 22, Random.Next(0x05) + 0x05, victim);
        }
        else if (room != Everyone)
        {
            Creature creature = Table[thief];
            if (creature.Species != 0)
            {
                creature.NpcStock[room] = (short)item;
                creature.NpcPrices[room] = DeedSeams.NpcPrice(thief, item);
            }
            else creature.Loot[room] = (short)item;
        }
    }

    private void Missed(int thief, int victim, int chance, int roll, bool npc)
    {
        // A failure is noticed when the roll is above 100 minus half the missing chance. Example:
        // chance 40 gives 100 - 30 = 70, so rolls of 71 to 99 are noticed and 40 to 70 fail
        // quietly.
        if (100 - ((100 - chance) / 2) < roll)
        {
            // Passes Everyone as member, so Tell's filter does not apply and the notice is always
            // reported.
            DeedSeams.Log.Report(new DeedReport(DeedLine.StealNoticed, thief, Everyone, victim));
            // Only a monster that catches a party member makes that member its target.
            if (thief is >= 0 and < 6 && victim >= 6) Decisions.SetTarget(victim, thief, 0x1);
            if (thief < 6)
            {
                // A member thief caught stealing from a stock-carrying creature makes it react
                // with act 3. Being caught still gives 1 to 3 practice in skill 22.
                if (npc) Bookkeeping.NpcReacts(victim, thief, StolenNpcAct, 0);
                Landing.Practice(thief, 22, Random.Next(3) + 0x01, victim);
            }
        }
        else Tell(DeedLine.StealFailed, thief, thief, victim);
    }

    /// <summary>
    /// Reports only for a member index below 6, so lines about monsters among themselves stay
    /// silent.
    /// </summary>
    private void Tell(DeedLine line, int mon, int member, int victim = Everyone)
    {
        if (member < 6) DeedSeams.Log.Report(new DeedReport(line, mon, member, victim));
    }

    // The hide: a member rolls his stealth skill times ten plus an ability, a monster his level
    // times ten plus his composure, kept between 5 and 95; on success he is flagged hidden and
    // fades out unless his look is fixed.
    public void Hide(int mon)
    {
        // Needs a living creature that is in use with Action 0 or 1.
        if (mon < 0) return;
        Creature creature = Table[mon];
        if ((creature.Action != 0 && creature.Action != 1)
            || creature.InUse == 0 || creature.DeathState != 0) return;
        // If any AiFlags bit in 0x580 is set, there is no roll; Hidden is reported again.
        if ((creature.AiFlags & 0x580) != 0)
        {
            DeedSeams.Log.Report(new DeedReport(DeedLine.Hidden, mon, Everyone, Everyone));
            return;
        }

        creature.Action = 12;
        int period = Rules.ActionTimeOf(mon);
        creature.ActionArg = 12;
        creature.Gait = 0x00;
        // The phase clock is the action time scaled by Rules.PhaseMultiplier and 0.0001, cut down
        // by X87.ChopLowWord.
        creature.PhaseClock = (uint)X87.ChopLowWord(period * (Rules.PhaseMultiplier * HideWaitScale));
        Rules.Animation = Seams.Animations.ReadyAnimation(mon, 0x2f);
        creature.ActionAnimation = (short)Rules.Animation;
        Seams.Animations.PlayAnimation(mon, Rules.Animation, Everyone, Everyone, Everyone);

        // 5 is kept for a monster with no Type.
        int skill = 0x05;
        if (mon < 6)
        {
            PartyMember member = Party[mon];
            skill = member.SkillLevel(Skill.Stealth) * BardClass + member.Abilities[StealthAbility];
        }
        else if (creature.Type is { } monster) skill = monster.Level * BardClass + creature.Composure;
        // Clamped to 5..95. Example: Stealth 4 and ability 12 give 52, so rolls of 53 to 99 fail
        // and the hide succeeds 53 times in 100.
        skill = skill > HideCeiling ? HideCeiling : skill < HideFloor ? HideFloor : skill;
        if (random.Next(100) > skill)
        {
            DeedSeams.Log.Report(new DeedReport(DeedLine.HideFailed, mon, Everyone, Everyone));
            return;
        }

        // Bit 0x400 marks the body as hidden. A body with AiFlags 0x00200000 keeps its look and is
        // not faded.
        creature.AiFlags |= 0x400;
        if ((creature.AiFlags & 0x0020_0000) == 0)
            DeedSeams.Fade(mon, FadeOut, (sbyte)creature.FadeLevel, HiddenFade, FadePeriod);
        Seams.StateTold(mon);
        DeedSeams.Log.Report(new DeedReport(DeedLine.Hidden, mon, Everyone, Everyone));
    }

    // The reveal: a hidden body that beats the watcher's eye stays hidden; otherwise its shadow
    // enchantments end, the hidden flag drops, and it fades back into sight.
    public void Reveal(int mon, int by)
    {
        if (mon == Everyone) return;
        Creature target = Table[mon];
        // Only a body in use with AiFlags bit 0x80 set can be revealed.
        if (target.InUse == 0 || (target.AiFlags & 0x80) == 0) return;
        // A member target adds his Stealth to a roll under his Sneak against the watcher's Spot.
        // Example: Sneak 20, Stealth 3, Spot 15 keeps him hidden on rolls of 13 to 19. With no
        // watcher there is no check.
        if (mon >= 0 && mon < 6)
        {
            PartyMember member = Party[mon];
            int skill = member.SkillLevel(Skill.Stealth);
            if (by != Everyone)
            {
                short spot = Table[by].Spot;
                if (random.Next(target.Sneak) + skill > spot) return;
            }
        }

        // Trait 6 gives any target a further roll under Sneak against the watcher's Spot.
        if (Sheet.TraitUsable(mon, 6) && by != Everyone)
        {
            short spot = Table[by].Spot;
            if (random.Next(target.Sneak) > spot) return;
        }

        bool told = false;
        // index advances only past entries that are not shadows. The loop relies on each removal
        // lowering EnchantCount and moving the next entry into the same index.
        for (int index = 0; index < target.EnchantCount;)
        {
            if (target.EnchantKinds[index] == EnchantShadow)
            {
                told = true;
                DeedSeams.RemoveEnchant(mon, index);
            }
            else index++;
        }

        // The bit is tested again after the removals, so the fade-in and the told flag come only
        // if it is still set.
        if ((target.AiFlags & 0x80) != 0)
        {
            told = true;
            target.AiFlags &= unchecked((int)~0x80u);
            if ((target.AiFlags & 0x0020_0000) == 0)
                DeedSeams.Fade(mon, FadeIn, (sbyte)target.FadeLevel, 0, FadePeriod);
            // Clears the dimmed-light bit on the world object.
            world.CreatureObjects[mon].LightFlags &= unchecked((byte)~LightDimmedBit);
        }

        // State is announced only if a shadow was removed or the flag was dropped.
        if (told) Seams.StateTold(mon);
    }
}
