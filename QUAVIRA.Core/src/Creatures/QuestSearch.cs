namespace QUAVIRA.Core.Creatures;

/// <summary>The pre-cutscene search sweep's exit codes — project-respelled (SEQ164): the .sym's only visible
/// names for checkForPreResurrectedThings's results are the anonymous r1/r2 pair, kept for the grammar's
/// after-side.</summary>
public enum QuestSearch
{
   /// <summary>
   /// None is 0, and Item and Monster are 1 and 2, matching the sweep's codes.
   /// </summary>
   None,     // r1 = 0
   Item,     // r2 = 1
   Monster   // r2 = 2
}
