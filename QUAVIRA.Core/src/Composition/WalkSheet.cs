using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Text;
namespace QUAVIRA.Core.Composition;

/// <summary>The sheet's seams over the running walk: the member records and their displayed
/// positions, giving and dropping the held item, the journal and map pages, the shared spell and
/// skill books, and the level-up rising; requests that cannot be served are noted on <see cref="Asked"/>.</summary>
public sealed class WalkSheet : ISheetParty, ISheetSeams, IItemBoxSeams
{
    private readonly WalkWorld _world;
    private readonly StartingGame _start;
    private readonly ISheetLayout _layout;
    private readonly SheetPanel _panel;
    private readonly SheetItems _items;
    private readonly SpellIndex _spellIndex;
    private readonly Func<LevelUpRules?>? _levelUp;
    public List<string> Asked { get; } = [];

    public WalkSheet(WalkWorld world, StartingGame start, ISheetLayout layout, int member, SheetBook book, JournalSetup? journal = null, Func<LevelUpRules?>? levelUp = null)
    {
        Journal = journal;
        _levelUp = levelUp;
        _world = world;
        _start = start;
        _layout = layout;
        // The panel is made first because the items and every book take it.
        _panel = new SheetPanel(this, this, world.SoundCues);
        var inventory = world.Inventory;
        _items = new SheetItems(inventory.Kinds, start.ItemIcons, inventory.Inventory, inventory.Equipment,
            Name, world.ItemUse,
            new ItemSkills(inventory.Kinds, world.ItemUseLines));
        // Opening the sheet also opens the status view for the starting member.
        world.OpenStatusView(member);
        _spellIndex = SpellIndex.Of(start.SpellPlaces);
        // Sheet is built last. Open, which it receives, reads the fields set above.
        Sheet = new MemberSheet(member, book, Open, world.SoundCues);
    }

    public MemberSheet Sheet { get; }
    public JournalSetup? Journal { get; }

    private ISheetBook Open(SheetBook book, int member)
    {
        // Every page open first drops the member's arrows, whatever book is asked for.
        _world.Items.World.DropArrows(member);
        // Spells takes the kept school once, and its callback keeps the school chosen for the next
        // open. Unknown books fall back to PanelBook.
        return book switch
        {
            SheetBook.Inventory => new InventoryBook(member, this, _panel, _layout, _items, this, this),
            SheetBook.Spells => new SpellBook(member, TakeKeptSchool(), this, _panel, _layout,
                _spellIndex, _start.Spells,
                row => SpellName(row),
                school => _keptSchool = school),
            SheetBook.Skills => new SkillBook(member, this, _panel, _layout, false),
            SheetBook.Map => new MapBook(member, this, _panel, _layout, _world.Automap, Ground(member),
                _world.SoundCues, FullPartWarning),
            SheetBook.Journal => new JournalBook(member, this, _panel, _layout,
                Journal?.Source(member), Journal?.Fonts, _world.SoundCues) { TopNames = Journal?.TopNames ?? [] },
            _ => new PanelBook(book, member, this, _panel, _layout),
        };
    }

    /// <summary>
    /// Uses the ground-adjusted base when clicks exist, otherwise the creature's raw position.
    /// </summary>
    private Vec3 Ground(int member)
        => _world.Clicks?.Ground.AdjustBase(_world.Creatures[member].Position, 0)
           ?? _world.Creatures[member].Position;

    private int TakeKeptSchool()
    {
        // The kept school resets to -1 once read, so an open without a new choice gets -1.
        int school = _keptSchool;
        _keptSchool = -1;
        return school; // the kept starting school, once per open
    }

    /// <summary>
    /// The text id is SpellNames + Id - 1: Id 1 gives 9000 and Id 5 gives 9004. Out-of-range rows
    /// or missing texts give "".
    /// </summary>
    private string SpellName(int row) => row >= 0 && row < _start.Spells.Count
        ? _start.Texts?.Strings.Text(SpellNames + _start.Spells[row].Id - 1) ?? ""
        : "";

    /// <summary>The giving sentence, naming the held item.</summary>
    public void Gave(GiveResult result, int receiver, InventoryItem held)
    {
        // Says nothing without messages or kinds, or for an Id of 0 or at or past the kind count.
        if (_world.Messages is { } messages && _start.ItemKinds is { } kinds && held.Id > 0 && held.Id < kinds.Count)
        {
            // Item names come as bytes and are read as Latin-1.
            string what = System.Text.Encoding.Latin1.GetString(ItemNames.Text(ItemNames.OfInstance(held, false), kinds[held.Id], held));
            messages.Send([messages.Say.Hand(result, receiver, what)]);
        }
    }

    /// <summary>The name of the item in a member's slot.</summary>
    private string Name(PartyMember member, int slot)
    {
        var item = member.Items[slot];
        // Falls back to "item N" when kinds are missing or the Id is at or past their count.
        return _start.ItemKinds is { } kinds && item.Id < kinds.Count
            ? System.Text.Encoding.Latin1.GetString(ItemNames.Text(ItemNames.OfInstance(item, false), kinds[item.Id], item))
            : $"item {item.Id}";
    }

    /// <summary>The text offset of the spell names.</summary>
    private const int SpellNames = 9000;

    /// <summary>
    /// -1 means no school is kept.
    /// </summary>
    private int _keptSchool = -1; // the starting school for the next open

    public int Count => _world.World.Party.Count;
    public int Member(int place) => _world.World.Party[place];
    public bool InPlay(int member) => _world.Creatures[member].InUse != 0;
    /// <summary>
    /// A member is shown only while in use and neither charmed nor insane.
    /// </summary>
    public bool CanShow(int member) => _world.Creatures[member] is { InUse: not 0 } c
        && c.Afflictions[Affliction.Charmed] == 0 && c.Afflictions[Affliction.Insane] == 0;
    /// <summary>
    /// Throws when the member has no inventory record.
    /// </summary>
    public PartyMember Record(int member)
        => _world.Inventory.Members[member] ?? throw new InvalidOperationException($"member {member} has no record");
    public Creature Creature(int member) => _world.Creatures[member];
    public IReadOnlyList<ScreenElement> Panel(int member, SheetBook page)
        => _layout.RisingPanel(this, member, _panel, page);
    /// <summary>The level-up rising the sheet is host to.</summary>
    public LevelUpScreen? Rising { get; set; }
    /// <summary>Increment Level: starts the level-up rising. Without the rules or a record the
    /// request is noted on <see cref="Asked"/>.</summary>
    public void LevelUp(int member)
    {
        // The rules are fetched on each request. A record supplied by the rules takes precedence
        // over the inventory member.
        var rules = _levelUp?.Invoke();
        var character = rules?.Record?.Invoke(member) ?? _world.Inventory.Members[member];
        if (rules == null || character == null)
        {
            Asked.Add($"level up {member}");
            return;
        }
        // The rising serves as several of the seams that Levels and LevelUp take.
        var rising = new LevelUpScreen(member, character, _world.Creatures[member], rules.Setup);
        var levels = new Levels(rules.Tables, _start.SpellPlaces, _spellIndex, _world.Creatures, _world.Random, rising);
        rising.Start(new LevelUp(levels, _world.Inventory.Equipment, _world.Random, rising, rising, _world.SoundCues));
        // If Start already finished the session, Rising stays null and no screen is hosted.
        Rising = rising.Done ? null : rising; // the session's verdict rings at once when it already has it
    }

    /// <summary>The can't-do-it sound.</summary>
    public void Refuse() => _world.SoundCues.Play(22);

    /// <summary>The rising's form animation: the member's model-set pairs, random per model;
    /// null when the record has none.</summary>
    public MemberModelAnimation? LoadModel(int member)
    {
        // Uses the first start record with the member's slot. Returns null when there is none or
        // its sets are empty.
        var sets = _start.Members.FirstOrDefault(m => m.Slot == member)?.ModelSets;
        return sets is { Count: > 0 } ? new MemberModelAnimation(sets, _world.Random) : null;
    }
    public void ChangeModel(int member) => _world.Forms.ChangeModel(member);

    /// <summary>
    /// The item's Id and the item itself both go to DropInWorld, with true.
    /// </summary>
    public void Drop(int member, InventoryItem item)
        => _world.Inventory.DropInWorld(item.Id, member, true, item);

    public string? Message(int text) => _start.Texts?.Messages.Message(text);
    public FontMetrics? PageFont => _start.Texts?.PanelFont;

    /// <summary>
    /// Shows a fixed English line when texts are not loaded. With Warning unset, nothing shows.
    /// </summary>
    public void PackFull() => Warning?.Invoke(_start.Texts?.Strings.Text(5062)
        ?? "No room in the pack.");

    /// <summary>The map page's warning, when the texts are loaded.</summary>
    private Action? FullPartWarning => _start.Texts is { } texts
        ? (() => Warning?.Invoke(texts.Strings.Text(FullMapWarning)))
        : null;

    /// <summary>The text of the map page's warning.</summary>
    private const int FullMapWarning = 7613;

    /// <summary>Shows a warning line to the player.</summary>
    public Action<string>? Warning { get; init; }
}
