using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Screens;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;
using ScreenElement = QUAVIRA.Core.Screens.ScreenElement;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The town's pictures as the file layer gives them: every one read here, once, because the frame is the
/// only thing that knows both them and the table of where they go.
/// </summary>
public sealed record TownContent(
    ITownMap Map,
    TownMapTables Tables,
    TownHubTexts Texts,
    TownHubPictures Pictures)
{
    public const string FirstFile = "LEFTUP.BMP";

    private const string LeftArrow = "LEFTUP.BMP";
    private const string RightArrow = "RIGHTUP.BMP";
    private const string TownBall = "ICTOWN0U.BMP";
    private const string SheetBall = "ICPCINVU.BMP";
    private const string PoolBall = "ICPOOLU.BMP";

    public static TownContent Load(IGameFiles files, ExeImage exe, StringTable strings)
    {
        return new TownContent(
            new TownMap(town => files.Read(TownMap.Files[town])),
            TownTablesReader.Read(exe),
            TownHubTexts.From(strings),
            new TownHubPictures(
                Size(files, LeftArrow),
                Size(files, RightArrow),
                Size(files, TownBall),
                Size(files, SheetBall),
                Size(files, PoolBall),
                TownHubPictures.SharedOption,
                TownHubPictures.SharedStep,
                TownHubPictures.SharedSkull));
    }

    private static ScreenSize Size(IGameFiles files, string name)
    {
        return PictureSizeReader.Read(files.Read(name), name);
    }
}

/// <summary>
/// The town, on the shared town hub frame.
/// </summary>
public sealed class TownScreen : ITownHubSeams
{
    private const int TextPanel = 1;
    private const int GuideSkull = 14;

    private readonly WideTownHubLayout _layout;
    private readonly Func<string, bool> _answer;
    private ScreenLayout _guideLayout;

    public List<string> Asked { get; } = [];

    public TownScreen(
        TownContent content,
        int town,
        TownView view,
        ITownParty party,
        Func<string, bool>? answer = null,
        SoundCues? sounds = null) // absent: no player asked for sound, so there is nothing to cue at
    {
        // A null answer is allowed; Confirm then says no.
        _answer = answer;
        _layout = new WideTownHubLayout(new ClassicTownHubLayout(content.Pictures, content.Map, content.Tables), content.Tables);
        Hub = new TownHub(town, view, party, this, _layout, content.Texts, sounds);
    }

    private readonly ScreenFrameBuffer _frame = new(40, 1024);

    public TownHub Hub { get; }

    public void Turn(in FrameInput input)
    {
        // Widen first, so this turn's pointer is tested against a layout for this turn's width.
        Widen(input.WideColumns);
        Hub.Turn(new ScreenPointer(input.MouseX, input.MouseY, (ScreenButtons)input.Pointer), (int)input.ElapsedMilliseconds);
    }

    /// <summary>
    /// The host's columns: the same classic picture, the extra pixels left and right.
    /// </summary>
    public void Widen(int columns)
    {
        // Negative widths become 0, and odd widths drop to even so the extra splits equally left
        // and right; 7 gives 6, three each side.
        columns = Math.Max(0, columns) & ~1;

        if (columns != _layout.Extra)
        {
            _layout.Extra = columns;
            // The guide layout was built for the old width, so it is dropped and rebuilt on next
            // use.
            _guideLayout = null;
            Hub.Relayout();
        }
    }

    public ScreenFrame Frame()
    {
        ScreenFrame frame = _frame.Frame(ScreenKind.TownHub, Hub.Town, Hub.View.Frame, [.. Hub.Layout.Elements, .. _layout.Texts(Hub)]);

        frame = frame with { WideColumns = _layout.Extra };
        return frame;
    }

    /// <summary>
    /// The same town, as the game asks the skull guide: the town text band answers nothing, the skull is
    /// drawn scrolled while the panel talks, and the dialogue is drawn over it.
    /// </summary>
    public ScreenFrame GuideFrame(int skullScroll, IEnumerable<ScreenElement> dialog)
    {
        // The layout already holds the widened places, but the scrolled skull area and the dialog
        // arrive in classic coordinates and must be widened here.
        ScreenFrame frame = _frame.Frame(ScreenKind.TownHub, Hub.Town, Hub.View.Frame, [
            .. GuideLayout().Elements.Where(e => e.Command != TextPanel)
                .Select(e => e.Command != GuideSkull || skullScroll <= 0 ? e : WideTownHub.Widen(e with { Area = ClassicInterface.Skull(0, skullScroll) }, _layout.Extra)),
            .. dialog.Select(d => WideTownHub.Widen(d, _layout.Extra))]);

        frame = frame with { WideColumns = _layout.Extra };
        return frame;
    }

    public bool OnSkull(ScreenPointer pointer)
    {
        ScreenLayout layout = GuideLayout();
        // A point on no field gives no element, which counts as off the skull.
        ScreenElement hit = layout.Field(layout.FieldAt(pointer.X, pointer.Y));

        return hit?.Command == GuideSkull;
    }

    private ScreenLayout GuideLayout()
    {
        // Kept until the width changes.
        return _guideLayout ??= _layout.Build(Hub);
    }

    public void MemberSheet(int member)
    {
        // With no records to act on, the request is only noted in Asked.
        if (Records == null)
        {
            Asked.Add("member sheet");
            return;
        }

        Records.MemberSheet(member);
    }

    /// <summary>The records of the folder the game is watching; absent where there is no folder.</summary>
    public ITownRecords Records { get; init; }

    public void PoolGold(int member)
    {
        if (Records == null)
        {
            Asked.Add("pool gold");
            return;
        }

        Records.PoolGold(member);
    }

    public int StepMember(int member, bool next)
    {
        ITownParty party = Hub.Party;

        for (var place = 0; place < party.Count; place++)
        {
            if (party.Member(place) == member)
            {
                // Adding Count - 1 steps back one place with wraparound; with four members, back
                // from place 0 gives place 3.
                return party.Member((place + (next ? 1 : party.Count - 1)) % party.Count);
            }
        }

        // A member who is not in the party, or an empty party, gives back the member asked about.
        return member;
    }

    /// <summary>
    /// The host's way to ask a question and answer it later; absent where there is none.
    /// </summary>
    public Action<string, Action<bool>> Requests { get; init; }

    public bool Confirm(string question)
    {
        Asked.Add("confirm: " + question);

        return _answer?.Invoke(question) ?? false;
    }

    /// <summary>
    /// When there is a request to ask through and no fixed answer, the question is passed on and answered
    /// later. Without one, the seam answers at once.
    /// </summary>
    public void Ask(string question, Action<bool> answered)
    {
        // A fixed answer takes precedence over the host's request, so tests with a fixed answer
        // always answer at once.
        if (Requests is { } ask && _answer == null)
        {
            Asked.Add("ask: " + question);
            ask(question, answered);
            return;
        }

        answered(Confirm(question));
    }

    public void GameOptions(int member)
    {
        Asked.Add("game options");
        OptionsAsked = true;
    }

    public bool OptionsAsked { get; set; }

    public void PartyToInn()
    {
        if (Records == null)
        {
            Asked.Add("party to inn");
            return;
        }

        Records.PartyToInn();
    }
}
