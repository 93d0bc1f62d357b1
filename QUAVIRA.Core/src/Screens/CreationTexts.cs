using System;

namespace QUAVIRA.Core.Screens
{
    /// <summary>
    /// The texts the character creation panel is built from, each looked up by its string id.
    /// </summary>
    public sealed record CreationTexts(
        string NamePrompt,          // "ENTER PLAYER NAME", 2720
        string NameHint,            // "Each player must have a name", 2755
        string DeleteQuestion,      // "Delete Player?  Are you sure?", 2756
        string OneSkill,            // "EACH FACULTY HAS ONE USEFUL SKILL", 2717
        string Skills)              // "SELECT SKILLS BELOW.", 2718
    {
        /// <summary>
        /// The first of the creation panel's string ids.
        /// </summary>
        public const int First = 2700;

        /// <summary>
        /// Calls text once per field with fixed ids. They are not offsets from First and not in a
        /// row, and the strings are stored as returned.
        /// </summary>
        public static CreationTexts From(Func<int, string> text) => new(
            NamePrompt: text(2720),
            NameHint: text(2755),
            DeleteQuestion: text(2756),
            OneSkill: text(2717),
            Skills: text(2718));
    }
}
