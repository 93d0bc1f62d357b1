namespace QUAVIRA.Core.Events;

/// <summary>What a loaded segment's entities read and write.</summary>
public interface ISegmentEntitySeams
{
   bool NavPointBlocked(int bsp, int index);
   /// <summary>
   /// The @ lets the parameter be called record.
   /// </summary>
   void WriteEntity(EntityRecord @record);
}
