namespace QUAVIRA.Core.Fight;

/// <summary>
/// The world effects and messages the attack-queue events reach through: attaching an
/// item, playing a sound, landing a blow from a queued entry, releasing a missile, and
/// depleting a charge and launching the missile it costs.
/// </summary>
public interface IAttackQueueEffectSeams
{
    /// <summary>Attach an item to a creature's part.</summary>
    void AttachItem(int mon, int item, int part);

    /// <summary>Play a sound at a creature.</summary>
    void Sound(int sound, int mon);

    /// <summary>Land a single queued blow; <c>true</c> when something takes damage.</summary>
    bool LandBlow(int attacker, int defender, int mode);

    /// <summary>Show the queued messages.</summary>
    void ShowMessage();

    /// <summary>Drop the thrown weapon from the hand.</summary>
    void DropFromHand(int mon, int part);

    /// <summary>Release a missile from the hand.</summary>
    void ReleaseMissile(int mon, int part, in MissileEvent missile);

    /// <summary>The missile left its owner.</summary>
    void MissileReleased(int mon);

    /// <summary>Take the cost of the shot from the member's chosen ammunition stack.</summary>
    void DepleteMemberCharges(int member, int slot, int weapon, int item);

    /// <summary>Take the cost of the shot from a creature's weapon item.</summary>
    void DepleteCreatureCharges(int mon, int item);

    /// <summary>Launch the missile.</summary>
    void LaunchMissile(int mon, in MissileEvent missile, QUAVIRA.Core.Physics.WorldObject held);

    /// <summary>Does the creature hold an attachment at this place?</summary>
    bool HasAttach(int mon, int attach);

    /// <summary>Start a queued visual effect at an attachment.</summary>
    void StartEffect(in EffectEvent effect, int attach);
}
