namespace QUAVIRA.Core.Characters;

/// <summary>The parts of the old game's training scene that are not the application's: the questions (which
/// mix the players), the input gate, and "passed" (pause, clear the screen, done).</summary>
public interface ITrainingSeams
{
   /// <summary>
   /// Takes a member and the button pressed for one training question; the questions mix which
   /// player answers.
   /// </summary>
   void Answer(int member, int button);

   /// <summary>
   /// Closes the input gate so the "passed" step can pause and clear the screen without new clicks.
   /// </summary>
   void BlockInput();
}
