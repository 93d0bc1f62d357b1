using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Composition;

/// <summary>The seams ItemRequestControl's teaching/object catch-all calls into: the game levels'
/// teachings are the consumer's business — and, extending the old design, only a first play of the
/// request teaches, so the repeats don't lesson a second time.</summary>
public interface IItemRequestSeams
{
   bool ObjectExists(int tag);
   /// <summary>
   /// level is an out value and is always assigned. Read it together with the code, which runs from
   /// 0 (fine) to 3 (uninteresting).
   /// </summary>
   int Examine(int member, int tag, int key, out int level); // ExamineObject; 0 fine, 1 locked, 2 trapped, 3 uninteresting
   void GetItem(int member, int slot, int how);
   void HitSwitch(int member, int tag, int slot, int power);
   void SmashTheCrate(int member, int tag);
   /// <summary>
   /// Called only after the disarm gate has passed; the gate is not checked again here.
   /// </summary>
   int Disarm(int member, int tag, int practice); // DisarmObject, the gate having passed
   int SetOff(int member, int tag, int practice, int flags);
   /// <summary>
   /// Returns the load already carried. StoreLoad writes a load back for the same member.
   /// </summary>
   int Load(int member);            // StoreLoad(0, -1): the load already carried
   int ItemIn(int member, int slot);
   /// <summary>
   /// -1 is a real load here, the pitfall's catch, so it must reach the slot unchanged and not be
   /// treated as "no load".
   /// </summary>
   void StoreLoad(int member, int load);   // SetItemInSlot(member, 0, load) — load -1 is the pitfall's catch
   int ItemType(int kind);
   /// <summary>
   /// The instance travels with the kind, so the dropped item keeps its own record.
   /// </summary>
   void Drop(int kind, Vec3 at, int radius, InventoryItem instance);   // PlaceBaseAt(-1, -1, -1, ...): there is no server interface to dispatch to
   void BallGlow(int member);
   /// <summary>
   /// Only the member varies; the other three arguments of the old call are always zero.
   /// </summary>
   void ActionCursor(int member);   // ActionCursor(member, 0, 0, 0)
}
