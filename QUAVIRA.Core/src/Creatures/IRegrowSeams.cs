namespace QUAVIRA.Core.Creatures;

/// <summary>What FindSomethingForHolderToHold leans on outside the slot array: the party's hands, the item
/// wear (SetItemInSlot), and the demon's talk (BodyDemonTellsMember).</summary>
public interface IRegrowSeams
{
   /// <summary>
   /// True when nothing hangs at place. Check it before Hang so an item is not hung over another.
   /// </summary>
   bool PlaceEmpty(int mon, int place);          // monsters[i].child[place] == 0 (GetChild — demon.cpp's own)
   void Hang(int mon, int place, int item);       // HangObjectOnMonster(i, place, item)
   void TellAttached(int mon, int item, int place);   // BodyDemonTellsPlayer(i, item, slot) — proto order
}
