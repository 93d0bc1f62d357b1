using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Fall damage to the party after an impact.
/// Every 1024 units of drop cost two hit points.
/// A landing while no one is speaking halves that and caps it at six.
/// Toughness halves it again.
/// The Athletics skill lessens it, and a fifth of the rest is added to the roll.
/// </summary>
public sealed class FallDamage
{
  private QUAVIRA.Core.Creatures.CreatureTable table;
  private ObjectWorld world;
  private IFallSeams seams;
  private const double OneOver1024 = 1.0 / 1024.0;
  private const int Landing = 4;
  private const int LandingHard = 5;
  private const int LandingCap = 6;
  private const int Athletics = 19;
  private const int ToughTrait = 56;
  private const int SmallestHurt = 2;
  private const int BonusShare = 5;
  private const MoveFlags Levitating = MoveFlags.Levitate;

  public FallDamage(
    QUAVIRA.Core.Creatures.CreatureTable table,
    ObjectWorld world,
    IFallSeams seams)
  {
    this.table = table;
    this.world = world;
    this.seams = seams;
  }

  /// <summary>
  /// Hurts each living party member in the same group as the given member,
  /// unless it levitates or is on a ladder.
  /// </summary>
  public void Apply(int member, int height, int how)
  {
    foreach (int partyMember in world.Party)
    {
      QUAVIRA.Core.Physics.Creature creature = table[partyMember];
      // Skips unused, dead, levitating or ladder members and those outside the given member's
      // group. The given member is hurt too when it passes these checks.
      if (creature.InUse != 0 && creature.DeathState == 0 &&
          (creature.Flags & Levitating) == 0 &&
          (creature.Flags2 & MoveFlags2.Ladder) == 0 &&
          (int) creature.Group == (int) table[member].Group)
      {
        // Two points per full 1024 of height. For example, a height of 3072 gives 6.
        int damage = 2 * X87.Chop(height * OneOver1024);
        // Halving needs both no speaker and a landing of kind 4 or 5. Other landing kinds keep the
        // full damage.
        bool halve = seams.SpokeNumber == 0;
        if (halve)
        {
          bool hard;
          switch (how)
          {
            case Landing:
            case LandingHard:
              hard = true;
              break;
            default:
              hard = false;
              break;
          }
          halve = hard;
        }
        if (halve)
        {
          damage /= 2;
          if (damage > LandingCap)
            damage = LandingCap;
        }
        // A tough member whose halved damage falls below 2 takes no hurt at all.
        if (seams.Traits.HasTrait(partyMember, ToughTrait))
        {
          damage /= 2;
          if (damage < SmallestHurt)
            continue;
        }
        // Athletics comes off first. A fifth becomes a bonus and the rest sets the die, with at
        // least 2 sides. For example, damage 12 and skill 2 give Dice(1, 8, 2). Negative values
        // give Dice(1, 2, 0).
        int reduced = damage - seams.SkillLevel(partyMember, Athletics);
        int bonus = reduced / BonusShare;
        int sides = reduced - bonus;
        if (sides < 2)
          sides = 2;
        int hurt = seams.Dice(1, sides, bonus < 0 ? 0 : bonus);
        // The member is told only when Hurt reports that it took the hurt.
        if (hurt > 0 && seams.Hurt(partyMember, hurt))
          seams.Told(partyMember, hurt);
      }
    }
  }
}
