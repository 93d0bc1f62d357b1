/*
 * Turns a click on a creature slot into an order for a party member. Act checks that the target
 * slot is in use and reads the member's ready cursor mode. It then asks Allowed whether the click
 * may pass, sending refusals to Refuse and accepted clicks to SetTarget and then Do. Do dispatches
 * by mode to the matching seam call. Allowed rates the cursor through Class as harmful, helpful,
 * trading or unclassed and applies the party, safe-mode and death rules. It may take the click
 * itself by issuing a ride order through Ride, and it reports that through its done flag.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

// The creature arm of the cursor (CreatureClick.c): what a click costs, who it
// classifies as, and the orders it becomes. The cursor loop and the scripts it
// borrows are on the other side of the seam.
/// <summary>The creature-side collision dispatch (CreatureClick.c).</summary>
public sealed class CreatureClick
{
    private readonly CreatureTable _creatures;
    private readonly ICreatureClickSeams _seams;

    public CreatureClick(CreatureTable creatures, ICreatureClickSeams seams)
    {
        _creatures = creatures;
        _seams = seams;
    }

    private const int Spell = 16;
    private const int Item = 17;
    private const int Weapon = 21;
    private const int DragTool = 30;
    private const int Give = 31;
    private const int TalkMode = 33;
    private const int StealMode = 34;
    private const int TradeMode = 35;
    private const int GivePointer = 36;
    private const int SpecialAbility = 70;
    private const int PutAway = 71;
    /// <summary>
    /// Kinds returned by Class; NeverAllowed is checked against both a spell class and the how
    /// argument.
    /// </summary>
    private const int Harms = 0, Helps = 1, Trades = 6, Unclassed = -1;
    private const int NeverAllowed = 9;
    private const int NotOneself = 1, NoCreature = 2;
    private const int LastHarmfulSpecial = 3, HideSpecial = 4;
    private const int BiteSpecial = 3;              // ASid of special_ability.wwd.
    private const byte Rideable = 64, Stationary = 128;
    private const byte Animal = 2, Vessel = 1;
    private const int Fallen = 2, Dead = 3;
    private const int Nobody = -1;
    private const int PartySlots = 6;
    private const ushort Standing = 0, Walking = 1;

    /// <summary>The dispatch of CreatureClick.c 37-98, minus the sound device.</summary>
    public void Act(int member, int slot, uint tag, int how)
    {
        Creature target = _creatures[slot];
        if (target.InUse == 0)
        {
            _seams.ClearTarget();
            return;
        }
        Creature self = _creatures[member];
        int mode = _seams.ReadyMode(member);
        // done is tested before ok because a ride or a rejected machine returns false with done
        // set; without this order those clicks would also be refused.
        bool ok = Allowed(member, self, slot, target, tag, mode, how, out bool done);
        if (done)
        {
            return;     // Mounting took the click (89-91).
        }
        if (!ok)
        {
            _seams.Refuse();
            return;
        }
        (bool promptHolder, int holder) = _seams.Reply(member);
        // A pending reply held by a creature other than the new target is aborted before the
        // target changes.
        if (promptHolder && slot != holder)
        {
            _seams.AbortReply(member);
        }
        _seams.SetTarget(member, slot);
        Do(member, self, tag, mode);
    }

    /// <summary>Allow_creature_collision of CreatureClick.c 225-313.</summary>
    private bool Allowed(int member, Creature self, int slot, Creature target,
        uint tag, int mode, int how, out bool done)
    {
        done = false;
        if (mode == GivePointer)
        {
            return false;            // The give pointer runs its own sweep (234-235).
        }
        if (mode == DragTool)
        {
            // Fallen or dead, and not the solo's own click (243-248).
            return target.DeathState != 0 && target.DeathState != Fallen
                && how != NeverAllowed;
        }
        // A click on oneself skips Class; only the NotOneself answer of ReadyTarget and the how
        // value refuse it.
        if (slot == member)
        {
            return _seams.ReadyTarget(member) != NotOneself && how != NeverAllowed;
        }
        (int type, int magicka) = Class(member, self, mode);
        bool allowed = true;
        // Slots below six are the party.
        if (slot < PartySlots)
        {
            // Safe mode 1 blocks harm to a party member unless the override is set; safe mode 2 or
            // more blocks it even with the override.
            if (_seams.SafeMode > 0 && type == Harms
                && (_seams.SafeMode > 1 || !_seams.SafeModeOverride))
            {
                allowed = false;        // A party member is never an enemy (270-283).
            }
        }
        else
        {
            CreatureType targetType = target.Type;
            // Tests the rideable (64) and stationary (128) bits; either one ends the click with
            // done set and nothing ordered.
            if ((targetType.KindFlags & (Rideable | Stationary)) != 0)
            {
                done = true;            // A machine or a crate is never this click's target.
                return false;
            }
            // An animal, or a target whose second flags carry the vessel bit, goes to Ride, and
            // done keeps Act from refusing it.
            if ((targetType.KindFlags & Animal) != 0 || (targetType.KindFlags2 & Vessel) != 0)
            {
                done = true;
                Ride(member, self, slot, target, tag);
                return false;
            }
            // With safe mode off, any target outside the party passes here; otherwise Friendly
            // decides, and it may turn the species on as a side effect.
            allowed = _seams.SafeMode <= 0 || Friendly(target, type);
        }
        // This runs after the party and outsider rules, so it overrides either verdict.
        if (_seams.ReadyTarget(member) == NoCreature)
        {
            allowed = false;            // No understood gesture for this creature (292-296).
        }
        // A target with DeathState 3 or more is refused unless the mode is steal or the spell or
        // item magicka works on the dead; a weapon click carries Unclassed magicka and so is
        // refused on a corpse.
        if (target.DeathState >= Dead && mode != StealMode)
        {
            if (magicka == Unclassed || !_seams.WorksOnTheDead(magicka))
            {
                allowed = false;
            }
        }
        // A spell class equal to NeverAllowed refuses the click whatever the checks above decided.
        return allowed && type != NeverAllowed;
    }

    /// <summary>What a click with this cursor costs, and which spell or item enters
    /// the count when the cost is magicka (95-129).</summary>
    private (int Type, int Magicka) Class(int member, Creature self, int mode)
    {
        switch (mode)
        {
            case Spell:
                return (_seams.SpellClass(self.CurrentSpell), self.CurrentSpell);
            case Item:
            {
                (int coins, int id) = _seams.ItemInSlot(member, self.CurrentItem);
                // An empty slot (no coins) or an id of zero or less gives no class and no magicka.
                if (coins == 0 || id <= 0)
                {
                    return (Unclassed, Unclassed);
                }
                int spell = _seams.ItemSpells.ItemSpell(id);
                return (_seams.SpellClass(spell), spell);
            }
            case Weapon or StealMode or PutAway:
                return (Harms, Unclassed);
            case Give or TalkMode:
                return (Helps, Unclassed);
            case TradeMode:
                return (Trades, Unclassed);
            case SpecialAbility:
            {
                int special = _seams.SpecialMode(member);
                // Specials 0 to 3 count as harm, 4 as help and any other value as unclassed.
                int type = special >= 0 && special <= LastHarmfulSpecial ? Harms
                    : special == HideSpecial ? Helps : Unclassed;
                return (type, Unclassed);
            }
            default:
                return (Unclassed, Unclassed);
        }
    }

    /// <summary>CreatureClick.c 262-268: a neutral that is not yet turned on and not
    /// talking is only harmed when safe mode is overridden, which turns it on; any
    /// other harm turns it on as well.</summary>
    private bool Friendly(Creature target, int kind)
    {
        bool ok = true;
        // Only creatures with an Npc or a Mind take the turned-on checks; any other creature goes
        // straight to the kind rule below.
        if (target.Npc is not null || target.Mind is not null)
        {
            int species = target.Species;
            // A creature with a Mind but no Npc counts as not talking.
            bool idle = !_seams.TurnedOn(species)
                && (target.Npc?.TalkingTo ?? Nobody) == Nobody;
            if (idle)
            {
                if (kind == Harms)
                {
                    if (_seams.SafeModeOverride)
                    {
                        _seams.TurnOn(species);
                    }
                    else
                    {
                        ok = false;
                    }
                }
            }
            else if (kind == Harms)
            {
                // Harm to a species that is already on, or to one that is talking, turns the
                // species on again.
                _seams.TurnOn(species);
            }
        }
        // An unclassed kind is refused unless safe mode is overridden.
        if (kind != Harms && kind != Helps && kind != Trades && !_seams.SafeModeOverride)
        {
            ok = false;
        }
        return ok;
    }

    /// <summary>The ride branch of Allow_creature_collision (102-117).</summary>
    private void Ride(int member, Creature self, int slot, Creature target, uint tag)
    {
        ushort action = self.Action;
        // Only a standing or walking member can order a ride; otherwise the click is dropped,
        // since done is already set.
        bool moderate = action == Standing || action == Walking;
        if (!moderate)
        {
            return;
        }
        // A fallen target is always mounted; a standing one is refused only when Speaks is true
        // for the member.
        if (target.DeathState != Fallen && _seams.Speaks(member))
        {
            _seams.SayCannot(member, slot);     // Animals are ridden by understanding.
            return;
        }
        _seams.OrderMount(member, tag);
    }

    /// <summary>Do_visible_creature_collision of CreatureClick.c 134-221.</summary>
    private void Do(int member, Creature self, uint tag, int mode)
    {
        switch (mode)
        {
            case Spell:
                _seams.Cast(member, self.Target, _seams.ReadyData(member));
                break;
            case Item:
                _seams.UseItem(member, self.Target, _seams.ReadyData(member));
                break;
            case Weapon:
                _seams.Fight(member, self.Target);
                break;
            case DragTool:
                _seams.OrderLatchBody(member, tag);
                break;
            case Give:
                _seams.OrderGive(member, tag, _seams.ReadyData(member));
                break;
            case TalkMode:
                _seams.Talk(member, self.Target);
                break;
            case StealMode:
                _seams.Steal(member, self.Target);
                break;
            case TradeMode:
                // A trade needs the current target to equal the ready data and a shop item to be
                // picked.
                if (self.Target != _seams.ReadyData(member) || _seams.PickedShopItem == Nobody)
                {
                    _seams.Refuse();            // Sorry, the merchant doesn't like you.
                    break;
                }
                _seams.Trade(member, _seams.ReadyData(member), _seams.TradeByte(member),
                    _seams.PickedShopItem);
                break;
            case SpecialAbility:
            {
                int special = _seams.SpecialMode(member);
                // Specials 0 to 2 go to Special, 3 goes to Bite and 4 to Hide; any other value
                // does nothing.
                if (special is >= 0 and < LastHarmfulSpecial)
                {
                    _seams.Special(member, self.Target, special);
                }
                else if (special == BiteSpecial)
                {
                    _seams.Bite(member, self.Target);
                }
                else if (special == HideSpecial)
                {
                    _seams.Hide(member);
                }
                break;
            }
            case PutAway:
                // The current item is cleared before ReadyWeapon and Fight run.
                self.CurrentItem = Nobody;      // 209-216, falling through into 217-220.
                _seams.ReadyWeapon(member);
                _seams.Fight(member, self.Target);
                break;
        }
    }
}
