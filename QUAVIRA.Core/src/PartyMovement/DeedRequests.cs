using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Queues deeds for party members.
/// </summary>
public sealed class DeedRequests
{
  /// <summary>
  /// Deed codes are stored in the queue as shorts.
  /// </summary>
  public const short UseDeed = 17;
  public const short FightDeed = 21;
  public const short HideDeed = 25;
  public const short BiteDeed = 29;
  public const short StealDeed = 34;
  public const short SpecialDeed = 70;
  private PartyMotion partyMotion;
  private QUAVIRA.Core.Creatures.CreatureTable creatureTable;

  public DeedRequests(PartyMotion motion, QUAVIRA.Core.Creatures.CreatureTable creatures)
  {
    partyMotion = motion;
    creatureTable = creatures;
  }

  /// <summary>
  /// Asks a member to fight a target.
  /// </summary>
  public void Fight(int member, int target, byte flags)
  {
    // A fight carries no argument, only the target and flags.
    Queue(member, FightDeed, target, 0, flags);
  }

  /// <summary>
  /// Asks a member to use the item in an inventory slot on a target.
  /// </summary>
  public void UseItem(int member, int target, int slot)
  {
    Queue(member, UseDeed, target, slot, 0);
  }

  /// <summary>
  /// Asks a member to steal from a target.
  /// </summary>
  public void Steal(int member, int target)
  {
    Queue(member, StealDeed, target, 0, 0);
  }

  /// <summary>
  /// Asks a member to use a special ability of the given kind on a target.
  /// </summary>
  public void Special(int member, int target, int kind, byte flags)
  {
    Queue(member, SpecialDeed, target, kind, flags);
  }

  /// <summary>
  /// Asks a member to bite a target.
  /// </summary>
  public void Bite(int member, int target, byte flags)
  {
    Queue(member, BiteDeed, target, 0, flags);
  }

  /// <summary>
  /// Asks a member to hide, with the member as its own target.
  /// </summary>
  public void Hide(int member)
  {
    // The member is its own target, so its creature Target becomes itself.
    Queue(member, HideDeed, member, 0, 0);
  }

  /// <summary>
  /// Queues the deed for the member, marks its panel for redraw and sets
  /// its target.
  /// </summary>
  private void Queue(int member, short deed, int target, int argument, byte flags)
  {
    // Each member has one queue slot, so a new deed replaces any earlier one.
    partyMotion.PanelDirty[member] = true;
    // Target and argument are narrowed to short, while the creature's Target keeps the full int.
    partyMotion.ActionQueue[member] = new QueuedDeed(
      deed, (short) target, (short) argument, flags);
    creatureTable[member].Target = target;
  }
}
