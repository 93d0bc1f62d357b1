namespace QUAVIRA.Core.Composition;

/// <summary>What the latch (and its host's Examine/Disarm/Use) read from the level: object names, creature
/// names (the trap's, "is not open!"), and speech.</summary>
public interface IPropLatchSeams
{
   string PropName(int slot);
   string CreatureName(int mon);
   /// <summary>
   /// The text arrives ready-made, so names from PropName or CreatureName are resolved before Talk
   /// is called.
   /// </summary>
   void Talk(int member, int line, string text);      // the speak server
}
