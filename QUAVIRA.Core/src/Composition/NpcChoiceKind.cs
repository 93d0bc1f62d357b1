namespace QUAVIRA.Core.Composition;

/// <summary>What the conversation's reply, taken literal, disposed of (KeyWords.prs / KeyWords.cpp order).</summary>
public enum NpcChoiceKind
{
   None,
   /// <summary>
   /// None is 0 and Answers is 1, in KeyWords order. The subject list is never empty, so the index
   /// Answers names always exists.
   /// </summary>
   Answers   // the one index AnswerProperty names (the subject list always has at least one)
}
