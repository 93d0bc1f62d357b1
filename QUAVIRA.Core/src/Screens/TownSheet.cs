using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>The <see cref="ISheetParty"/>/<see cref="ISheetSeams"/> behind the town's own
/// character sheet. The dialog list is round and the level up is consented to straight away (the
/// town pawns hold their places); a spell school keeps its open page across sheet sessions; the
/// stat book and the name field open the original's way ("Save" saves only a changed name,
/// "Delete" strikes the member off the roster). Switching members or pages through the game's own
/// headers keeps a level-up in progress, so it is shown again; it is confirmed by Level Up, closed
/// (which throws an unconfirmed question away), or the sheet closed.</summary>
public sealed class TownSheet : ISheetParty, ISheetSeams, IItemBoxSeams
{
    private readonly TownParty _party;
    private readonly IRoster _roster;
    private readonly Inventory _inventory;
    private readonly ITownSheetSeams _seams;
    private readonly TownSheetTexts _texts;
    private readonly SheetPanel _panel;
    private readonly ISheetLayout _layout;
    /// <summary>Town pawns have no inventory <c>Item</c>: the sheet never reads them, but level-up
    /// seams are handed one to keep the <see cref="ILevelUpSeams"/> contract.</summary>
    private readonly Creature[] _creatures = Enumerable.Range(0, 6).Select(_ => new Creature()).ToArray();
    /// <summary>
    /// -1 means no school is kept. A spell book reports its open school through the callback given
    /// in the constructor.
    /// </summary>
    private int _keptSchool = -1;

    /// <summary>Each level up the sheet would have made, recorded when no level-up screen is given.</summary>
    public List<string> Asked { get; } = new();

    public TownSheet(TownParty party, IRoster roster, SheetItems items, ISheetLayout layout,
        (SpellIndex Index, IReadOnlyList<SpellFacts> Facts, System.Func<int, string> Name) spells,
        TownSheetTexts texts, ITownSheetSeams seams, bool fromInn, int member, SheetBook book,
        SoundCues? sounds = null, JournalSetup? journal = null)
    {
        _party = party;
        _roster = roster;
        _inventory = items.Inventory;
        _seams = seams;
        _texts = texts;
        _layout = layout;
        DeleteOffered = fromInn;
        _panel = new SheetPanel(this, this, sounds);
        // Books are built on demand, one per page. The spell book is the only one that gets the
        // kept school and a way to set it again.
        Sheet = new MemberSheet(member, book, (b, m) => b switch
        {
            SheetBook.Inventory => new InventoryBook(m, this, _panel, layout, items, this, this),
            SheetBook.Spells => new SpellBook(m, TakeKeptSchool(), this, _panel, layout,
                spells.Index, spells.Facts, spells.Name, school => _keptSchool = school),
            SheetBook.Skills => new SkillBook(m, this, _panel, layout, OriginalLimits),
            SheetBook.Map => new MapBook(m, this, _panel, layout, map: null, ground: null, sounds: sounds),
            SheetBook.Journal when journal is not null =>
                new JournalBook(m, this, _panel, layout, journal.Source(m), journal.Fonts, sounds)
                { TopNames = journal.TopNames },
            _ => new PanelBook(b, m, this, _panel, layout),
        }, sounds)
        {
            Left = RecordLeft,
        };
    }

    /// <summary>Before the opener unpacks the member, the town's own turn menu records the outgoing
    /// member's gold and ready items.</summary>
    private void RecordLeft(int member)
    {
        // An empty slot records nothing.
        var outgoing = _party.Records[member];
        if (outgoing is not null)
            TownReturn.Record(_roster, outgoing, -1);
    }

    public MemberSheet Sheet { get; }

    /// <summary>A spell school is the same school next time the sheet opens a spell book; a stat
    /// book or an inventory hands it back.</summary>
    private int TakeKeptSchool()
    {
        // The kept school is handed out once and then cleared, so a book opened later without a
        // report starts from -1.
        var school = _keptSchool;
        _keptSchool = -1;
        return school;
    }

    // --- ISheetParty ----------------------------------------------------------------------------
    public int Count => _party.Count;
    public int Member(int place) => _party.Member(place);
    public bool InPlay(int member) => _party.Records[member] is not null;
    public bool CanShow(int member) => InPlay(member);
    public PartyMember Record(int member) =>
        _party.Records[member] ?? throw new System.InvalidOperationException($"slot {member} of the town's party is empty");
    public Creature Creature(int member) => _creatures[member];
    public bool InTown => true;
    public bool DeleteOffered { get; }
    public System.Func<int, Creature, LevelUpScreen>? Rise { get; init; }
    public LevelUpScreen? Rising { get; set; }
    public bool OriginalLimits { get; init; }
    public IReadOnlyList<ScreenElement> Panel(int member, SheetBook page) =>
        _layout.RisingPanel(this, member, _panel, page);
    public void LevelUp(int member)
    {
        var rising = Rise?.Invoke(member, _creatures[member]);
        if (rising is null) Asked.Add($"level up {member}");
        // A level-up screen that is already finished is not kept as Rising, so it is not shown
        // again. With no Rise, the request lands in Asked instead.
        Rising = rising is not null && !rising.Done ? rising : null;
    }
    /// <summary>A book's refused action: only the rows that show as live are offered, so this is
    /// rare and answered with the original's second octave.</summary>
    public void Refuse() => _panel.Sounds?.Play(22);

    // --- ISheetSeams ----------------------------------------------------------------------------
    public void Rename(int member) => _seams.EditName(Record(member), _texts.RenameTitle, () => { });
    public void PoolGold(int member) => _inventory.PoolGold(Record(member), -1, _party.Members);

    public void Delete(int member)
    {
        var subject = Record(member);
        string name = subject.NameText;
        // A nonzero answer blocks the deletion. Only a notice is shown, with a no-op callback.
        if (_inventory.MayLeave(subject) != 0)
        {
            _seams.Ask(Format(_texts.Bound, name), false, _ => { });
            return;
        }
        _seams.Ask(Format(_texts.Question, name), true, yes =>
        {
            // Only the answer 1 goes ahead. Any other answer leaves roster and party untouched.
            if (yes != 1) return;
            // The gold is taken while the member is still in the party and on the roster.
            var gold = Inventory.GoldIn(subject);
            StrikeOff(_roster, subject.RosterSlot);
            // the steered member is kept by identity; only a later slot shifts down
            var steered = _party.Steered;
            _party.Remove(member);
            // When the deleted member was the steered one, Steered stays as Remove left it.
            if (member != steered) _party.Steered = steered;
            Sheet.Close();
            // With nobody left, the gold goes to no one and no notice is asked.
            if (_party.Count > 0)
            {
                // The heir is whoever is steered after the removal.
                var heir = Record(_party.Steered);
                _inventory.GiveGold(heir, -1, gold);
                _seams.Ask(Format(_texts.GoldHandedOn, heir.NameText, gold), false, _ => { });
            }
        });
    }

    /// <summary>Strikes a member off the guild roster at its header: the name starts in its first
    /// byte, so blanking the slot reads as an empty row and its place and gold go with it.</summary>
    public static void StrikeOff(IRoster roster, int slot)
    {
        // Both the place and the value of the slot are zeroed before the header is written, so the
        // written header already shows the empty row.
        roster.Places[slot] = 0;
        roster.Values[slot] = 0;
        roster.WriteHeader();
    }

    /// <summary>
    /// Only the first %s and one number hole are filled. "%ld" is tried before "%d", so when both
    /// appear only "%ld" takes the number. Example: "%s hands on %ld." with name N and gold 40
    /// gives "N hands on 40.".
    /// </summary>
    private static string Format(string format, string name, int gold = 0)
    {
        // The first %s is the name everywhere; only the gold prompt has a number: %ld in the
        // original locale, %d here (the catalogue tables still carry the original's specifiers).
        var at = format.IndexOf("%s", System.StringComparison.Ordinal);
        // A format without %s is kept as it is.
        var text = at < 0 ? format : format[..at] + name + format[(at + 2)..];
        foreach (var specifier in new[] { "%ld", "%d" })
        {
            int hole = text.IndexOf(specifier, System.StringComparison.Ordinal);
            if (hole >= 0) return text[..hole] + gold + text[(hole + specifier.Length)..];
        }
        return text;
    }

    public void Drop(int member, InventoryItem item) => _seams.Dropped(item);

    // --- IItemBoxSeams: the town name field's own messages --------------------------------------
    /// <summary>The game's own message file, so the messages read exactly as the game prints them.</summary>
    public TextPak? Messages { get; init; }
    /// <summary>The panel's own font.</summary>
    public FontMetrics? PanelFont { get; init; }
    /// <summary>The name field's clamp lines are drawn in the panel font the book's rows use, as
    /// the original's DrawMessLoc does.</summary>
    public FontMetrics PageFont => PanelFont!;
    /// <summary>
    /// Null when no message file is set.
    /// </summary>
    public string? Message(int text) => Messages?.Message(text);

    /// <summary>A pick-up that will not fit: the full-pack message is shown.</summary>
    public void PackFull() => _seams.Ask(_texts.FullPack, false, _ => { });
}

/// <summary>An eight-pixel cell of the town map canvas: a shop or a gate, numbered in its town,
/// with the map value it was found by (see <see cref="MapValue"/>); <see cref="Nothing"/> is
/// no shop and no gate.</summary>
public readonly record struct TownSpot(TownSpotKind Kind, int Number, ushort MapValue)
{
    /// <summary>
    /// Number -1 and MapValue 0 mark no spot.
    /// </summary>
    public static TownSpot Nothing { get; } = new(TownSpotKind.None, -1, 0);
}

/// <summary>The town map's shop and gate cells, read from the tables the map is drawn
/// with (JPB005/JPB006), each numbered in its own town.</summary>
public sealed record TownMapTables(IReadOnlyList<IReadOnlyList<ushort>> ShopValues,
    IReadOnlyList<IReadOnlyList<ushort>> GateValues, int StartFrame)
{
    public TownSpot Spot(int town, ushort value)
    {
        // Any town outside the shop table is no spot. GateValues is indexed with the same town, so
        // it must have at least as many towns.
        if (town < 0 || town >= ShopValues.Count) return TownSpot.Nothing;
        int shop = IndexOf(ShopValues[town], value);
        // Shops are searched first, so a value in both tables reads as a shop.
        if (shop >= 0) return new TownSpot(TownSpotKind.Shop, shop, value);
        int gate = IndexOf(GateValues[town], value);
        return gate < 0 ? TownSpot.Nothing : new TownSpot(TownSpotKind.Gate, gate, value);
    }

    private static int IndexOf(IReadOnlyList<ushort> values, ushort value)
    {
        for (int index = 0; index < values.Count; index++)
            if (values[index] == value) return index;
        return -1;
    }
}

/// <summary>WonderCursor.c / Town.c: the town view's eye frame, as the cursor keeps it while the
/// mouse is inside the view and stops when it leaves. Each move eases the frame along the 0..63
/// range toward the side the mouse is on.</summary>
public sealed class TownView
{
    /// <summary>The last compass frame.</summary>
    public const int LastFrame = 63;
    private const int NoFrame = -1;
    private const ushort NoValue = ushort.MaxValue;
    /// <summary>
    /// Starting from ushort.MaxValue makes the first Update report a change for any spot value
    /// below it, including Nothing's 0.
    /// </summary>
    private ushort _oldMapValue = NoValue;
    private readonly RedrawPace _pace = new();
    private bool _turning;

    public TownView(int startFrame)
    {
        Frame = startFrame;
        PreviousFrame = NoFrame;
        MapFrame = startFrame;
        Spot = TownSpot.Nothing;
    }

    /// <summary>The compass frame (0..63).</summary>
    public int Frame { get; private set; }

    /// <summary>The frame last drawn; -1 before the first draw.</summary>
    public int PreviousFrame { get; private set; }

    /// <summary>The map compass's own needle.</summary>
    public int MapFrame { get; private set; }

    /// <summary>The view region the mouse is over: outside the view, its middle, its left or its
    /// right.</summary>
    public TownRegion Region { get; private set; }

    /// <summary>The shop or gate the mouse is on, by its own eight-pixel cell.</summary>
    public TownSpot Spot { get; private set; }

    /// <summary>Back on the town panel: the next turn starts from the first frame again.</summary>
    public void Enter() => (_oldMapValue, PreviousFrame) = (NoValue, NoFrame);

    /// <summary>After <paramref name="elapsedMs"/>, tells whether to draw: the compass is turning
    /// toward the side <paramref name="scrollCommand"/> names (0 none, 1 left, 2 right), the mouse
    /// is in the view and the frame moved since the last draw, or the shop under the mouse
    /// changed. While the mouse holds a side the next step waits out the
    /// <see cref="RedrawPace"/> wall-clock spacing; moving back to neutral drops the holding step.</summary>
    public bool Update(bool inView, int scrollCommand, TownSpot spot, int elapsedMs)
    {
        // Any command other than 1 or 2 inside the view is Middle.
        Region = !inView ? TownRegion.Outside
            : scrollCommand == 2 ? TownRegion.Right
            : scrollCommand == 1 ? TownRegion.Left
            : TownRegion.Middle;
        // A side only counts as held while the frame can still move that way. Left at frame 0 or
        // right at 63 is not holding.
        bool holding = Region == TownRegion.Left && Frame != 0
            || Region == TownRegion.Right && Frame != LastFrame;
        // Time is added to the pace only on the second and later holding updates in a row. The
        // first holding update restarts it, so a fresh turn waits a full spacing.
        if (holding && _turning) _pace.Pass(elapsedMs); else _pace.Restart();
        _turning = holding;
        Spot = spot;
        bool shopChanged = spot.MapValue != _oldMapValue;
        _oldMapValue = spot.MapValue;
        // && binds tighter than ||, so the frame test applies only inside the view.
        return holding || Region != TownRegion.Outside && Frame != PreviousFrame || shopChanged;
    }

    public void Draw()
    {
        // PreviousFrame is taken before the step, so the next Update still sees the frame that
        // moved.
        PreviousFrame = Frame;
        if (Region is TownRegion.Left or TownRegion.Right)
        {
            // Every step the pace has built up is taken at once, with no cap.
            int step = _pace.Take(int.MaxValue);
            Frame += Region == TownRegion.Left ? -step : step;
        }
        // Clamped to 0..63. For example, frame 61 plus a step of 5 stops at 63.
        Frame = Frame < 0 ? 0 : Frame > LastFrame ? LastFrame : Frame;
        // The map needle follows only once a draw leaves the frame where it was. While turning, it
        // stays put.
        if (Frame == PreviousFrame) MapFrame = Frame;
    }
}
