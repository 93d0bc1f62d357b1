namespace QUAVIRA.Core.Events;

/// <summary>What a roster action reads and orders: the member's group, how far apart two are, the click
/// and the refusal.</summary>
public interface IRosterActionSeams
{
   int Group(int member);
   (float, bool) Apart(int from, int to);
   /// <summary>
   /// target is a handle, not a slot.
   /// </summary>
   void Click(int member, uint target);
   void Refuse();
}
