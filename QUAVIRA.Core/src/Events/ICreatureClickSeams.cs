namespace QUAVIRA.Core.Events;

/// <summary>What a member's click on a creature reads and orders: the ready and special modes, the
/// safe mode, the NPC switches, the hands, the reply, the spells, and the deeds it turns into.</summary>
public interface ICreatureClickSeams
{
   int ReadyMode(int member);
   int ReadyTarget(int member);
   int ReadyData(int member);
   int SpecialMode(int member);
   int SafeMode { get; }
   /// <summary>
   /// Lets a click go on despite SafeMode.
   /// </summary>
   bool SafeModeOverride { get; }
   bool TurnedOn(int npcKind);
   /// <summary>
   /// After TurnOn, TurnedOn reads true for that NPC kind.
   /// </summary>
   void TurnOn(int npcKind);
   (int, int) ItemInSlot(int member, int slot);
   bool Speaks(int member);
   (bool, int) Reply(int member);
   bool WorksOnTheDead(int spell);
   int PickedShopItem { get; }
   int TradeByte(int member);
   int SpellClass(int spell);
   QUAVIRA.Core.Items.IItemSpellIndex ItemSpells { get; }
   void ClearTarget();
   /// <summary>
   /// Takes a uint handle, not a slot, like OrderLatchBody and OrderGive.
   /// </summary>
   void OrderMount(int member, uint target);
   void SayCannot(int member, int creature);
   /// <summary>
   /// Takes no member; it refuses the click itself.
   /// </summary>
   void Refuse();
   void AbortReply(int member);
   void SetTarget(int member, int target);
   void Cast(int member, int target, int spell);
   void UseItem(int member, int target, int slot);
   void Fight(int member, int target);
   void OrderLatchBody(int member, uint target);
   void OrderGive(int member, uint target, int slot);
   void Talk(int member, int target);
   void Steal(int member, int target);
   void Trade(int member, int npc, int tradeByte, int item);
   void Special(int member, int target, int kind);
   void Bite(int member, int target);
   void Hide(int member);
   void ReadyWeapon(int member);
}
