namespace QUAVIRA.Core.Fight;

/// <summary>
/// The views into the world and the cross-role calls the misc deeds reach.
/// </summary>
public interface IFightDeedSeams : IFightDeedWorldSeams
{
    /// <summary>Remove an enchantment by slot.</summary>
    void RemoveEnchant(int mon, int index);

    /// <summary>Cast a spell.</summary>
    void CastSpell(int spell, int caster, int target);
}

/// <summary>
/// The views into the world the misc deeds reach through.
/// </summary>
public interface IFightDeedWorldSeams
{
    /// <summary>The animation table.</summary>
    QUAVIRA.Core.Creatures.IAnimationSets Animations { get; }
    /// <summary>A creature changed weapon, tell the client.</summary>
    void WeaponSwapped(int mon, int item);
    /// <summary>A member changed his arrow supply, tell the client.</summary>
    void QuiverTold(int member);
    /// <summary>Tell the client a quest flag.</summary>
    void QuestFlagTold(int member, int flag);
    /// <summary>The spirit form dies for good.</summary>
    void SpiritDiesForGood(int mon);
    /// <summary>Drop the messages the npc was saving up.</summary>
    void NpcMessagesDropped(int npc);
    /// <summary>An npc says goodbye to the member.</summary>
    void NpcSaysGoodbye(int npc, int member);
    /// <summary>The npc is alone.</summary>
    void NpcAlone(int npc);
    /// <summary>The riding data was in an illegal state.</summary>
    void RidingInconsistent(RidingFault fault);
    /// <summary>Split the dismounting rider's landing.</summary>
    bool SplitLanding(int mount, int rider, int kind, float room, float rise);
    /// <summary>The sound of a refused dismount.</summary>
    void DismountRefusedSound();
    /// <summary>Take the rider off the creature's back list.</summary>
    void RemoveFromMount(int rider, int mount);
    /// <summary>A creature's model height.</summary>
    float ModelHeight(int mon);
    /// <summary>Tell the client the mount's rider stack.</summary>
    void MountStackTold(int mount);
    /// <summary>Tell the client the rider dismounted.</summary>
    void DismountTold(int rider, int mount, int index);
    /// <summary>The combat log.</summary>
    ICombatLog Log { get; }
    /// <summary>An item left the member's inventory.</summary>
    void ItemGone(int member, int slot);
    /// <summary>Give an item to a member.</summary>
    void GiveItem(int member, int kind, int how, InventoryItem item);
    /// <summary>The price a merchant asks for an item kind.</summary>
    int NpcPrice(int npc, int kind);
    /// <summary>A screen fade.</summary>
    void Fade(int mon, int direction, int level, int target, int period);
    /// <summary>The deed is unknown, report it.</summary>
    void SpellNotFound(int id);
    /// <summary>A creature dropped its arrows.</summary>
    void ArrowsDropped(int mon);
    /// <summary>The animation for a spell sequence.</summary>
    int SpellAnimation(int mon, int sequence);
    /// <summary>Pick a lock.</summary>
    void PickLock(int mon, int target, int power);
    /// <summary>The prop a map slot holds.</summary>
    SmashProp PropAt(int slot);
    /// <summary>A smash sound at a point.</summary>
    void SmashSound(int sound, int target, Vec3 at);
    /// <summary>A crate's visual effect.</summary>
    void CrateEffect(int effect, Vec3 from, Vec3 at);
    /// <summary>Take the destroyed prop off the level.</summary>
    void PropRemoved(int slot);
    /// <summary>Load a level prop at a slot.</summary>
    int LoadProp(int slot, int replacement);
    /// <summary>Tell the client a prop.</summary>
    void PropTold(int slot);
    /// <summary>A crate's treasure.</summary>
    void CrateTreasure(int attacker, int target, int spell);
    /// <summary>The animation for casting a spell.</summary>
    int CastAnimation(int mon, int spell);
    /// <summary>Find an allied target for a spell.</summary>
    void FindAllyTarget(int mon, int range, int spellId);
    /// <summary>The slot a line from one point to another hits.</summary>
    int LineHit(int mon, Vec3 from, Vec3 to);
}
