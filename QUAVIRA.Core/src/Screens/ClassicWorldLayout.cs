using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Where the classic world screen's pictures and lines go.
/// </summary>
public sealed class ClassicWorldLayout : IWorldLayout
{
    private FontMetrics _font;
    /// <summary>
    /// When this is null, NounFont falls back to the panel's face.
    /// </summary>
    private FontMetrics? _keywordFontValue;
    private ScreenLayout _built;

    /// <param name="newWordFont">
    /// The face for keywords not yet known; null keeps every keyword to the panel's own face.
    /// </param>
    public ClassicWorldLayout(FontMetrics panelFont, FontMetrics? newWordFont = null)
    {
        _font = panelFont;
        _keywordFontValue = newWordFont;
        _built = ScreenLayout.Empty;
    }

    /// <summary>
    /// The modes' names, by command number.
    /// </summary>
    private static readonly IReadOnlyList<string> ModeNames =
        new[] { "fight", "spell", "steal", "use", "talk", "guard", "special", "map" };

    /// <inheritdoc />
    public ScreenLayout Build(WorldInterface ui)
    {
        // Order: name bars, portraits, option buttons, the answers, keywords or trap buttons,
        // the arrow panel, the mode balls, the step and scroll levers, the repeat buttons, the skull.
        var fields = new List<ScreenElement>();
        var party = ui.Party;

        // Members out of play get no name bar or portrait, yet the others keep their box number as
        // argument, which leaves gaps.
        for (int box = 0; box < party.Count; box++)
        {
            if (party.InPlay(party.Member(box)))
            {
                fields.Add(new ScreenElement(
                    (int)WorldCommand.DragMember, box, ClassicInterface.NameBar(box), ScreenElementKind.NameBar));
            }
        }

        for (int box = 0; box < party.Count; box++)
        {
            int member = party.Member(box);
            if (party.InPlay(member))
            {
                fields.Add(new ScreenElement(
                    (int)WorldCommand.Member, box, ClassicInterface.Portrait(box), ScreenElementKind.Portrait,
                    "", member == ui.Steered));
            }
        }

        // The argument is the option's value from OptionValues, while the pressed state is looked
        // up by position.
        for (int option = 0; option < WorldInterface.OptionValues.Length; option++)
        {
            fields.Add(new ScreenElement(
                (int)WorldCommand.Option, WorldInterface.OptionValues[option], ClassicInterface.Option(option),
                ScreenElementKind.Button, "", ui.OptionPressed(option)));
        }

        // A speech shows its answers, else an open talk its keywords, else an open trap its three buttons.
        var answers = ui.Answers;
        var talk = ui.Talk;
        var trap = ui.Trap;
        // Only one set shows: answers win over an open talk, and an open talk over an open trap.
        if (answers != null)
        {
            Answers(fields, answers);
        }
        else if (talk is { Open: true })
        {
            Keywords(fields, talk);
        }
        else if (trap is { Open: true })
        {
            fields.AddRange(Enumerable.Range(0, 3)
                .Select(line => new ScreenElement(
                    (int)WorldCommand.TrapButton, line, ClassicInterface.TrapButton(line), ScreenElementKind.Button,
                    "", trap!.Pressed(line))));
        }

        // The arrow panel is told whether a trap is open.
        ui.Arrows.Register(fields, trap is { Open: true }, ui.DialogSize, ui.Pitch(ui.Steered), ui.ArrowPressed);

        for (int mode = 0; mode < ClassicInterface.ModeBalls.Count; mode++)
        {
            // The argument is the mode's command number, and it also indexes ModeNames, so it must
            // lie from 0 to 7.
            int command = ClassicInterface.ModeBalls[mode].Mode;
            fields.Add(new ScreenElement(
                (int)WorldCommand.Mode, command, ClassicInterface.ModeBall(mode), ScreenElementKind.Button,
                ModeNames[command]));
        }

        for (int down = 0; down < 2; down++)
        {
            fields.Add(new ScreenElement(
                (int)WorldCommand.StepMember, down, ClassicInterface.Step(down), ScreenElementKind.Button,
                down == 0 ? "<" : ">", ui.StepPress[down] > 0));
        }

        for (int down = 0; down < 2; down++)
        {
            fields.Add(new ScreenElement(
                (int)WorldCommand.Scroll, down, ClassicInterface.Scroll(down), ScreenElementKind.Button, "",
                ui.ScrollPress[down] > 0));
        }

        // The repeat buttons show only in these ready modes.
        int visualMode = ui.ReadyMode(ui.Steered);
        if (visualMode is 31 or 17 or 35)
        {
            for (int down = 0; down < 2; down++)
            {
                fields.Add(new ScreenElement(
                    (int)WorldCommand.Repeat, down, ClassicInterface.Repeat(down), ScreenElementKind.Button));
            }
        }

        fields.Add(new ScreenElement(
            (int)WorldCommand.DialogSkull, 0, ClassicInterface.Skull(ui.DialogSize, ui.DialogScroll), ScreenElementKind.Button));

        // Kept so that Pick reads the same fields that were drawn.
        _built = new ScreenLayout(fields);
        return _built;
    }

    /// <summary>
    /// The answer lines, each cut to the answer width, at most eight.
    /// </summary>
    private void Answers(List<ScreenElement> fields, IReadOnlyList<string> lines)
    {
        // Lines past the eighth are dropped. StrMax gives how many characters fit the answer
        // width, and the field's right edge is the cut text's measured width.
        for (int line = 0; line < lines.Count && line < 8; line++)
        {
            string text = lines[line];
            text = text[.._font.StrMax(text, 0, ClassicInterface.AnswerWidth)];
            int right = _font.StrWidth(text);
            fields.Add(new ScreenElement(
                (int)WorldCommand.Answer, line, ClassicInterface.Answer(line, right), ScreenElementKind.Text, text));
        }
    }

    /// <summary>
    /// The talk's keywords, one per line, each cut to the answer width in its own face.
    /// </summary>
    private void Keywords(List<ScreenElement> fields, TalkRequest talk)
    {
        var lines = talk.Lines;
        for (int line = 0; line < lines.Count; line++)
        {
            var headword = lines[line];
            // The lexicon text is decoded as Latin-1, one character per byte.
            string text = System.Text.Encoding.Latin1.GetString(talk.Lexicon.Text(headword));
            var font = NounFont(headword);
            text = text[..font.StrMax(text, 0, ClassicInterface.AnswerWidth)];
            int right = font.StrWidth(text);
            // The argument is the lexicon key. Negative headwords get variant 1 and the others -1,
            // matching the face NounFont picks.
            fields.Add(new ScreenElement(
                (int)WorldCommand.Keyword, MemberLexicon.KeyOf(headword), ClassicInterface.Answer(line, right),
                ScreenElementKind.Text, text) { Variant = headword < 0 ? 1 : -1 });
        }
    }

    /// <summary>
    /// The panel's face for a known keyword, the new-word face (or the panel's) for the others.
    /// </summary>
    private FontMetrics NounFont(int noun) => noun >= 0 ? _font : _keywordFontValue ?? _font;

    /// <inheritdoc />
    public WorldPick Pick(ScreenPointer pointer)
    {
        int index = _built.FieldAt(pointer.X, pointer.Y);
        var field = _built.Field(index);
        // With nothing under the pointer the default pick is returned.
        if (field == null) return default;
        return new WorldPick((WorldCommand)field.Command, field.Argument, index);
    }

    /// <inheritdoc />
    public bool InView(ScreenPointer pointer) =>
        pointer.X >= 100 && pointer.X < 540 && pointer.Y >= 0
                                               && pointer.Y < 374;
}
