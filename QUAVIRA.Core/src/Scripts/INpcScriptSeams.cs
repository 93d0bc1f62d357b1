/*
 * Declares the host calls an NPC script makes: speech and replies, and item, gold, trait, spell
 * and skill changes. It also covers reports sent back to talk, killing, poisoning, casting,
 * fighting, navigation and nearby creatures. Message, wait and key handling complete it. Trait
 * queries, item spell indices and animation sets are reached through properties rather than
 * methods. Some calls take member numbers and others the PartyMember record.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Scripts;

public interface INpcScriptSeams
{
    void Say(int text, int resume, int replies, int firstAnswer);
    void GiveItem(int member, int item);
    void TakeItem(int member, int item);
    void Gold(int member, int amount);
    void TellStock(int npc, int entry);
    void TellRegisters(int npcNumber, int member);
    void TellQuestFlag(int member, int flag);
    void TellWalk(int npc);
    void TellMember(int member, int what);
    void ChangeLine(int member, int kind, int value);
    void KillMessages(int npc, int member);
    void Adios(int npc, int member);
    void OpenTrade(int member, int npc);
    int ItemSlot(PartyMember member, int item);
    /// <summary>
    /// Traits exposes a query object, so trait tests go through it while GiveTrait and TakeTrait
    /// stay here.
    /// </summary>
    ITraitQueries Traits { get; }
    void GiveTrait(PartyMember member, int trait);
    void TakeTrait(PartyMember member, int trait);
    bool HasSpell(PartyMember member, int spell);
    void LearnSpell(PartyMember member, int spell);
    void ForgetSpell(PartyMember member, int spell);
    int SkillLevel(PartyMember member, int skill);
    void Kill(int who);
    void Poison(int who, int strength);
    void Suicide(int npc);
    IItemSpellIndex ItemSpells { get; }
    void Cast(int npc, int target);
    void Fight(int npc, int target);
    int InWeaponRange(int npc, int who);
    IAnimationSets Animations { get; }
    /// <summary>
    /// NavPoint returns a bool and hands a position out through at.
    /// </summary>
    bool NavPoint(int bsp, int nav, out Vec3 at);
    int CreaturesNear(Vec3 at, float reach);
    void DropWaits(int member);
    void Link(int member);
    void PurgeWaits(int npc, int member);
    void ReplyChosen(int member, int answer);
    bool ReplyPending(int member);
    bool PriorTalk(int npc, int member, int act);
    void Talk(int act);
    /// <summary>
    /// FindKey takes text as a raw byte array, as Speak in INpcTalkSeams and Thought in
    /// IMindReadSeams do.
    /// </summary>
    int FindKey(byte[] text);
    void ReleaseMessages(int npc);
    bool DropReply(int member, int npc);
}
