namespace QUAVIRA.Core.Events;

/// <summary>What a switch reads and changes: keys, items and quest flags, the polygons, sounds and
/// places, the prop and entity names, and the member's talk.</summary>
public interface ISwitchSeams
{
   bool KeyFits(int member, int key, int slot);
   /// <summary>
   /// Sets the enchantment and six stats in one call.
   /// </summary>
   void SetItemStats(int member, int slot, int enchantment, int a, int b, int c, int d, int e, int f);
   int Gender(int member);
   byte QuestFlag(int member, int flag);
   /// <summary>
   /// Quest flags are bytes. TellQuestFlag reports a change.
   /// </summary>
   void SetQuestFlag(int member, int flag, byte value);
   void TellQuestFlag(int member, int flag);
   void TellSlotEmptied(int member, int slot);
   void GiveItem(int member, int item);
   void TellPolygons(int objectSlot, int group, int hide);
   void Sound(int sound, int kind, int who, Vec3 place);
   Vec3 EntityPlace(int bsp, int entity);
   float ModelHeight(int objectSlot);
   (string Name, short Sound) Prop(int objectSlot);
   string EntityName(int packed);
   void Talk(int member, int message, string text);
}
