using System.Collections.Generic;

using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Composition
{
    #region StartingTexts
    /// <summary>
    /// The language tables read at game setup from the data files' packs: the general
    /// string table (strings.pak), the game message pak (messages.pak), the dialog font
    /// (grapnum.txt), the panel font, the member-name and monster-template name lists
    /// (names.pak), the creature kind names (creatkind.pak), the kind-unknown names
    /// (msg_ukr.pak), the per-talktype text paks, the spell mask (mask.txt) and the
    /// new-word font (newword.txt).
    /// </summary>
    public sealed record StartingTexts(StringTable Strings, TextPak Messages, FontMetrics DialogFont, IReadOnlyList<string> MemberNames, IReadOnlyDictionary<int, string> TemplateNames, IReadOnlyList<string> KindNames, IReadOnlyList<string> KindUnknownNames)
    {
        /// <summary>
        /// No default here, unlike TalkPaks: a StartingTexts built without these initializers
        /// leaves them at their type's default.
        /// </summary>
        public FontMetrics PanelFont { get; init; }

        public IndexedPicture SpellMask { get; init; }

        public FontMetrics NewWordFont { get; init; }

        /// <summary>
        /// Defaults to an empty map, so a text set without talk paks still gives a dictionary to
        /// look up rather than null.
        /// </summary>
        public IReadOnlyDictionary<int, TextPak> TalkPaks { get; init; } = new Dictionary<int, TextPak>();
    }
    #endregion
}
