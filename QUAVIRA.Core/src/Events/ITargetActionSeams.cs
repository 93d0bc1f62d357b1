namespace QUAVIRA.Core.Events;

/// <summary>What acting on a clicked target reads and orders: the lock and ready mode, the camera, the
/// prop, chests, inspection, orders, touch, switches and creature actions.</summary>
public interface ITargetActionSeams
{
   bool ActionLocked(int member);
   int ReadyMode(int member);
   void CameraBehaviour(int targetSlot);
   /// <summary>
   /// Null when the slot holds no prop.
   /// </summary>
   QUAVIRA.Core.PartyMovement.PropKind? Prop(int objectSlot);
   bool ChestSpell(int member, uint target);
   void Inspect(int member, uint target);
   void Order(QUAVIRA.Core.PartyMovement.OrderType type, int member, uint target);
   /// <summary>
   /// reach is the touch distance; out of reach, the act should not go on.
   /// </summary>
   bool InTouch(int member, uint target, int reach);
   void HitSwitch(int member, uint target);
   void CreatureAction(int member, uint target, int how);
}
