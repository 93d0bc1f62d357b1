namespace QUAVIRA.Core.Events;

/// <summary>What the event runner reaches for each turn: entity moves, navigation points, targets,
/// items, prop sounds and animations, obelisks, switch props, and the instructions it cannot run itself.</summary>
public interface IEventSeams
{
   EntityMove MoveEntity(int bsp, int entity, float step, int hull, int mode);
   bool BspLoaded(int bsp);
   int NavPointIndex(int bsp, int id);
   void MarkNavPoint(int bsp, int index, bool blocked);
   int FindATarget(int fallback);
   void SetTarget(int creature, int target, int flag);
   int PlayerOf(int member);
   int MemberHasItem(int member, int item);
   void PropSounds(int listener);
   void PropAnimation();
   void Obelisks();
   void EntitySound(int bsp, int entity, int sound, int mode, int slot);
   void TellEntityMove(int bsp, int entity, float position, int navPoint, int blocked);
   void CrushProps();
   void AnimateSwitchProp(int objectSlot, int backward);
   bool SwitchPropAnimationLoaded(int objectSlot);
   void ShowSwitchPropEnd(int objectSlot, int sequence);
   void HidePolygons(int objectSlot, int group, int hide);
   /// <summary>
   /// Hands over an instruction the runner cannot run itself.
   /// </summary>
   bool Instruction(EventInstruction instruction);
}
