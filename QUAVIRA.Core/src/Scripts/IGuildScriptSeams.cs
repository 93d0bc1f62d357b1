/*
 * Declares the host calls a guild script makes. These cover dialog output and replies, message and
 * wait purges, journal and experience lines, leaving the building and shop stock. They also cover
 * reads and changes to a member's items, gold, traits, spells, skills and level. Dialog calls take
 * member numbers, while inventory and ability calls take the PartyMember record itself.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Scripts;

public interface IGuildScriptSeams
{
    /// <summary>
    /// Say takes the text, resume, replies and first answer all as ints.
    /// </summary>
    void Say(int text, int resume, int replies, int firstAnswer);
    void EchoReply(int member, int answer);
    void PurgeMessages();
    void PurgeWaits(int gm, int member);
    void Talk(int eventIndex);
    bool KeyMatches(int text);
    void Journal(int member, int key, int text);
    void ExperienceLine(int member, int amount);
    void LeaveBuilding();
    void AddShopItem(int shop, int item);
    void GiveItem(PartyMember member, int item);
    void TakeItem(PartyMember member, int item);
    void TakeQuantity(PartyMember member, int item, int count);
    void GiveGold(PartyMember member, int gold);
    void TakeGold(PartyMember member, int gold);
    /// <summary>
    /// ItemSlot and Quantity both return ints for an item on the given member.
    /// </summary>
    int ItemSlot(PartyMember member, int item);
    int Quantity(PartyMember member, int item);
    bool HasTrait(PartyMember member, int trait);
    void GiveTrait(PartyMember member, int trait);
    void TakeTrait(PartyMember member, int trait);
    bool HasSpell(PartyMember member, int spell);
    void LearnSpell(PartyMember member, int spell);
    void ForgetSpell(PartyMember member, int spell);
    int SkillLevel(PartyMember member, int skill);
    int RoleTrait(PartyMember member);
    void Relevel(PartyMember member);
    void DropRestricted(PartyMember member, int slot);
}
