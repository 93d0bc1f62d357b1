/*
 * Runs the town side of the game, one host frame at a time: Turn takes the pointer, the elapsed
 * milliseconds and the typed bytes, and hands them to the topmost open screen, then Frame draws
 * that same screen. Each screen has its own nullable slot (hub, Inn, creation, member sheet with
 * its level-up page, building, graveyard, guide scene), and a text or button request sits over all
 * of them. Opening one screen usually clears the hub, and closing it reopens the hub through
 * OpenHub. The hub's stage decides each move: into the Inn, into a building, out through a gate
 * kept in Gate, back to the main menu, or to a load request. Building content is loaded on first
 * use. Leaving a building saves the party and the guild, and anything the code does not handle is
 * noted in Asked.
 */
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Saves;
using QUAVIRA.Content.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Speech;
using QUAVIRA.Core.Text;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>The town screen and its Inn, run over the host's input and frame buffers. The player steers the
/// town map until they take a spoke; the level and entry it leads to are kept in Gate.</summary>
public sealed class TownGame : IInnSeams, ITownRecords, ITownSheetSeams, ITownBuildingSeams
{
    /// <summary>
    /// Passed as the player number to the Inn and to each TownReturn call, so they all work on the
    /// same player's records.
    /// </summary>
    private const int LocalPlayer = 1;

    /// <summary>The game's executable, read for its tables.</summary>
    private const string ExeName = "deep6.exe";

    private readonly CreationContent _content;
    private readonly TownContent _town;
    /// <summary>
    /// A single buffer builds every frame that the hub does not draw itself.
    /// </summary>
    private readonly ScreenFrameBuffer _frame = new(80, 2048);
    private readonly TownPartyBuffer _party = new();
    /// <summary>
    /// Null whenever the hub or any other screen holds the turn; Turn reaches the Inn only as the
    /// last fallback.
    /// </summary>
    private Inn? _inn;
    private PartyCreation? _creation;
    /// <summary>
    /// Stored by Create and run once by EndCreation, whether or not a member was made.
    /// </summary>
    private Action? _created;
    private ButtonRequest? _request;
    /// <summary>
    /// Callback for the open ButtonRequest, run with the index of the button that closed it.
    /// </summary>
    private Action<int>? _answered;
    private TownScreen? _hub;
    /// <summary>
    /// Null until the setter is used; the AdventureArchived getter then falls back to the working
    /// files.
    /// </summary>
    private bool? _adventureArchived;

    public TownGame(IGameFiles files, CreationContent content, TownContent town,
        RosterFile roster, GameRandom random)
    {
        // Folder must be set before ShopFiles below, because the ShopFiles setter copies the guild
        // into Folder.Files.
        Files = files;
        _content = content;
        _town = town;
        Roster = roster;
        Random = random;
        View = new TownView(town.Tables.StartFrame);
        // By default a level can be entered only if the game files allow it; the host can replace
        // this check.
        CanEnter = spoke => NewGameWorld.CanEnter(files, spoke);
        Folder = WorkingFiles.FromGameFolder(files);
        // Goes through the ShopFiles setter, which reads the guild into Party.Guild and copies it
        // to the archive. The lambda reads Folder each time it is called, so the shop files follow
        // a later replacement of Folder.
        ShopFiles = TownFiles.InMemory(files, () => Folder.Files);
    }

    /// <summary>
    /// Settable by the host; Journals, the shop files and the talk's NPC status all reach it
    /// through lambdas or on each use, so they see the replacement.
    /// </summary>
    public WorkingFiles Folder { get; set; }

    /// <summary>Whether leaving the Inn opens the guide's greeting; a new adventure sets it, opening the
    /// guide clears it.</summary>
    public bool GarethGreeting { get; set; }

    /// <summary>
    /// Reads the executable and the strings file once for the town content. The buildings read the
    /// same files again on their first use.
    /// </summary>
    public static TownGame Open(IGameFiles files, byte[] roster, Action<byte[]> saveRoster, uint seed)
    {
        var image = ExeImage.Open(files.Read(ExeName));
        var town = TownContent.Load(files, image,
            TextReaders.ReadStrings(files.Read("D6STRING.DAT")));
        return new TownGame(files, CreationContent.Load(files), town, new RosterFile(roster, saveRoster), new GameRandom(seed));
    }

    public IGameFiles Files { get; }
    public RosterFile Roster { get; }
    public GameRandom Random { get; }
    public QUAVIRA.Core.Sound.SoundCues Sounds { get; } = new();
    public TownView View { get; }
    public int Town { get; private set; }
    public QUAVIRA.Core.Screens.TownParty Party { get; } = new();
    /// <summary>
    /// World state starts as a zeroed buffer of WorldStateBytes until the host replaces it.
    /// </summary>
    public WorldStates States { get; set; } = new(new byte[WorldStateBytes], 0);
    public ShopStock Stock { get; } = new();
    public MessageTables Messages { get; set; } = new();
    public Inn? Inn => _inn;
    public PartyCreation? Creation => _creation;
    public TownScreen? Hub => _hub;
    /// <summary>The level and entry the party left through.</summary>
    public (int Level, int Entry)? Gate { get; private set; }
    public bool Quit { get; private set; }
    public List<string> Asked { get; } = [];
    public Func<int, bool> CanEnter { get; set; }

    /// <summary>
    /// Gate is cleared and the Inn dropped so that Turn routes to the new hub. The sheet, building,
    /// graveyard and guide slots are left as they are.
    /// </summary>
    public void OpenHub(int town)
    {
        Town = town;
        Gate = null;
        _inn = null;
        // The hub's yes/no questions go through Ask as questions, not warnings, and any non-zero
        // button index counts as yes.
        _hub = new TownScreen(_town, town, View, Party, null, Sounds)
        {
            Records = this,
            Requests = (question, yes) => Ask(question, true, answer => yes(answer != 0)),
        };
    }

    /// <summary>Splits the gold still on a member's record to the party.</summary>
    public void PoolGold(int member)
    {
        // A fresh inventory helper is built on each call from the shared random source.
        var inventory = _content.Inventory(Random);
        inventory.PoolGold(Party.Records[member]!, -1, Party.Members);
    }

    /// <summary>Everyone into the Inn.</summary>
    public void PartyToInn() => Inn.PartyToInn(Roster, Party);

    public void OpenInn()
    {
        // The hub is cleared first, because Turn tries the hub before the Inn and would otherwise
        // keep steering it.
        _hub = null;
        _inn = NewInn();
    }

    /// <summary>One frame from the host: the player's input in, the frame to draw out.</summary>
    public ScreenFrame Turn(short x, short y, PointerButtons buttons, uint ms, IReadOnlyList<byte> typed)
    {
        // Applied every turn, so a change to WideColumns shows on the next frame.
        _hub?.Widen(WideColumns);
        var pointer = new ScreenPointer(x, y, (ScreenButtons)buttons);
        var elapsed = (int)ms;
        // A sheet that closed while a request was still up is closed here only after the request
        // is gone. Its closed callback, which may reopen the hub, therefore never runs under a
        // modal.
        if (_sheet is { Sheet.Closed: true } done && _request is null && _nameRequest is null)
        {
            CloseSheet();
        }
        // Only the first open screen in this chain takes the turn: name request, button request,
        // creation, level-up page, sheet, building, graveyard, guide over hub, hub, then Inn.
        if (_nameRequest is { } named)
        {
            named.Turn(pointer, elapsed, typed);
            if (named.Closed)
            {
                Named(named);
            }
        }
        else if (_request is { } request)
        {
            request.Turn(pointer, elapsed);
            if (request.Closed)
            {
                // Cleared before the callback, so an answer that asks another question leaves the
                // new request in place.
                _request = null;
                _answered!(request.Answer);
            }
        }
        else if (_creation is { } creation)
        {
            creation.Turn(pointer, elapsed, typed);
            if (creation.Stage == CreationStage.Over)
            {
                EndCreation(creation);
            }
        }
        else if (_sheet is { Rising: { } rise } risen)
        {
            // While a level-up page is open on the sheet, it takes the input and the sheet waits.
            RiseTurn(risen, rise, pointer, elapsed);
        }
        else if (_sheet is { Sheet.Closed: false } sheet)
        {
            sheet.Sheet.Turn(pointer, elapsed);
            if (sheet.Sheet.Closed)
            {
                CloseSheet();
            }
        }
        else if (_building is { } building)
        {
            building.Turn(pointer, elapsed);
            if (building.Left)
            {
                // Closing a building also saves the party and the guild before the hub comes back.
                LeaveBuilding();
            }
        }
        else if (_graveyard is { } graves)
        {
            GraveyardTurn(graves, pointer);
        }
        else if (_guide is { } guide && _hub is { } hub)
        {
            // The guide scene needs the hub under it, and it gets the hub's skull test each turn.
            GuideTurn(guide, hub, pointer, elapsed, typed);
        }
        else if (_hub is { } townHub)
        {
            HubTurn(townHub, pointer, elapsed);
        }
        else if (_inn is { } inn)
        {
            InnTurn(inn, pointer, elapsed);
        }
        // The frame is drawn after this turn's changes, so a screen opened this turn already
        // shows.
        return Frame();
    }

    public StringTable Strings => _content.Strings;

    public IReadOnlyList<ItemKind> ItemKinds => _content.ItemKinds;

    public CreationContent Content => _content;

    /// <summary>
    /// Packs the party and its roster records through a reused buffer for the host's party display.
    /// </summary>
    public ScreenParty PartyFrame() => _party.Party(Party, Roster);

    public ScreenFrame Frame()
    {
        // A modal request is drawn over everything. The second argument is 1 for a text request
        // and 0 for a button request, the same as in the two creation cases below.
        var modal = _nameRequest?.Layout ?? _request?.Layout;
        if (modal is not null)
        {
            return _frame.Frame(ScreenKind.Request, _nameRequest is not null ? 1 : 0, 0, modal.Elements);
        }
        if (_creation?.Request is TextRequest textRequest)
        {
            return _frame.Frame(ScreenKind.Request, 1, 0, textRequest.Layout.Elements);
        }
        if (_creation?.Request is ButtonRequest buttonRequest)
        {
            return _frame.Frame(ScreenKind.Request, 0, 0, buttonRequest.Layout.Elements);
        }
        if (_creation is { } prompt)
        {
            // The creation frame carries its stage number and pressed picture, and its layout
            // comes from whichever choice is up.
            return _frame.Frame(ScreenKind.Creation, (int)prompt.Stage,
                prompt.PressedPicture, CreationLayout(prompt).Elements);
        }
        if (_sheet is { Rising: { } rise } risen)
        {
            return RiseFrame(risen, rise);
        }
        if (_sheet is { } sheet)
        {
            var current = sheet.Sheet.Current;
            // The sheet frame carries the current book and member and that page's shown elements.
            return _frame.Frame(ScreenKind.MemberSheet, (int)current.Book, current.Member, current.Shown.Elements);
        }
        if (_building is { } building)
        {
            // The building frame passes the steered member, or -1 with an empty party, and adds
            // the dialog lines after the layout's elements.
            return _frame.Frame(ScreenKind.Building, (int)building.Rules.Screen, Party.Count > 0 ? Party.Steered : -1,
                building.Layout.Elements.Concat(TownDialogLines.Of(building, _content.DialogFont)));
        }
        if (_graveyard is { } graves)
        {
            return _frame.Frame(ScreenKind.Graveyard, 0, -1, graves.Layout.Elements);
        }
        if (_guide is { } guide && _hub is { } guideHub)
        {
            return GuideFrame(guide, guideHub);
        }
        // With no hub, the Inn's elements are drawn, or an empty Inn frame if no Inn is open
        // either.
        return _hub?.Frame() ?? _frame.Frame(ScreenKind.Inn, 0, Party.Count > 0 ? Party.Steered : -1,
            _inn?.Layout.Elements ?? []);
    }

    /// <summary>Takes the party back from an expedition, reseeds the random numbers and opens the hub.</summary>
    public void Return(IReadOnlyList<byte[]> records, int town, int state, uint seed)
    {
        // Each record returned from the expedition is adopted into the roster before the party is
        // rebuilt from the survivors.
        var survivors = records.Select(record => Roster.Adopt(record)).ToList();
        TownReturn.ReturnParty(Roster, Party, survivors, state, town, LocalPlayer);
        // Reseeded after the party is rebuilt and before the hub opens, so the town's draws start
        // from the given seed.
        Random.Reseed(seed);
        OpenHub(town);
    }

    public bool LoadAsked { get; private set; }

    /// <summary>Restores the roster from a saved archive and closes every screen.</summary>
    public void Restore(GameArchive archive)
    {
        // The party goes back to the Inn before the archive's roster bytes replace the roster.
        // With no roster in the archive, the roster is kept but the screens below still close.
        Inn.PartyToInn(Roster, Party);
        byte[]? records = archive.Roster;
        if (records is not null)
        {
            Roster.Restore(records);
        }
        _hub = null;
        _inn = null;
        _creation = null;
        _request = null;
        Gate = null;
        // Restore ends a load request that HubTurn started.
        LoadAsked = false;
    }

    /// <summary>The player came back to the hub without loading; they are where the hub left them.</summary>
    public void LoadRefused()
    {
        LoadAsked = false;
        // Reopens the hub of the current town, which HubTurn kept up to date while the hub ran.
        OpenHub(Town);
    }

    /// <summary>The party leaves the town: the roster goes to the working files as the adventure begins.</summary>
    public void Leave()
    {
        // The party is taken out of town on the roster first, and then those roster bytes start
        // the adventure in the working files.
        TownReturn.LeaveTown(Roster, Party, LocalPlayer);
        Folder.AdventureBegins(Roster.Bytes());
        Gate = null;
    }

    /// <summary>
    /// AdventureArchived is read when the Inn is built, so a change made while the Inn is open is
    /// seen only by the next Inn.
    /// </summary>
    private Inn NewInn() => new(Roster, Party, new ClassicInnLayout(), this, _content.InnTexts,
        _content.Inventory(Random), Town, LocalPlayer, AdventureArchived, Sounds);

    /// <summary>Whether an adventure is archived; unless set, read from the working files.</summary>
    public bool AdventureArchived
    {
        // Once set, the explicit value wins over the working files, including a set to false.
        get => _adventureArchived ?? Folder.Adventure != null;
        set => _adventureArchived = value;
    }

    public void Create(int slot, Action done)
    {
        _created = done;
        // While _creation is set, Turn gives it every input and Frame draws its prompts.
        _creation = _content.Begin(Random, new ClassicRequestLayout(), slot, Town, Sounds);
    }

    private void EndCreation(PartyCreation creation)
    {
        // The new member is written to its slot only when creation actually produced one.
        // Abandoned creation still runs the done callback.
        if (creation.Created)
        {
            Roster.Write(creation.Slot, creation.Member, 0);
        }
        _creation = null;
        _created!();
    }

    /// <summary>Opens the hub with up to the given number of listed members in the party.</summary>
    public bool HubWithMembers(int members)
    {
        // Every roster entry is put back in the Inn, and then the hub of town 0 opens with an
        // empty party slot.
        RosterRules.ResetToInn(Roster);
        OpenHub(0);
        // Takes the first listed slots in roster order. For example, with 5 listed and members 3,
        // three are added; with members 0 or nothing listed, the result is false.
        foreach (var slot in RosterRules.Listed(Roster).Take(members))
        {
            Party.Add(Roster.Read(slot));
        }
        return Party.Count > 0;
    }

    public void SteeredSheet() => MemberSheet(Party.Steered);

    private TownSheet? _sheet;
    private Action? _sheetClosed;

    /// <summary>The open modal request, if any.</summary>
    public object? Request => (object?)_nameRequest ?? _request;
    public TownSheet? Sheet => _sheet;

    private void CloseSheet()
    {
        _sheet = null;
        // The callback is taken and cleared before it runs, so a callback that opens another sheet
        // keeps that sheet's own closed action.
        var closed = _sheetClosed;
        _sheetClosed = null;
        closed?.Invoke();
    }

    private void OpenSheet(int member, bool fromInn, Action closed)
    {
        // With no record in that party slot, no sheet opens and the closed action runs at once.
        if (Party.Records[member] is null)
        {
            closed();
            return;
        }
        // Each sheet gets fresh equipment and inventory helpers, shared by its item list, item use
        // and level-up.
        var (equipment, inventory) = _content.Items(Random);
        // Skill notices from this sheet are discarded through NoNotices.
        var skills = new ItemSkills(_content.ItemKinds, new NoNotices());
        var items = new SheetItems(_content.ItemKinds, _content.Icons, inventory, equipment,
            ItemName, ItemUse(equipment, skills.Board), skills);
        var texts = new TownSheetTexts(_content.RenameTitle,
            _content.DeleteTexts.Ask, _content.DeleteTexts.Of, _content.DeleteTexts.Again)
        {
            FullPack = Strings.Text(5062),
        };
        _sheet = new TownSheet(Party, Roster, items, _content.SheetLayout,
            (_content.Index, _content.SpellRows, _content.SpellName), texts, this, fromInn, member,
            SheetBook.Inventory, Sounds, journal: JournalSource.Setup(Files, () => Folder, Strings,
                slot => Party.Records[slot]?.RosterSlot ?? -1))
        {
            Messages = _content.Messages,
            PanelFont = _content.PanelFont,
            OriginalLimits = OriginalLimits,
            Rise = (member, creature) => Rise(member, creature, equipment),
        };
        // Set last, after _sheet, because CloseSheet runs this action once the sheet closes.
        _sheetClosed = closed;
    }

    private static string ItemName(PartyMember member, int slot)
        => System.Text.Encoding.Latin1.GetString(member.Items[slot].Name).Split('\0')[0];

    /// <summary>
    /// From the hub, closing the sheet reopens the hub. From the Inn (Review), the caller's action
    /// runs instead.
    /// </summary>
    public void MemberSheet(int member) => OpenSheet(member, false, () => OpenHub(Town));

    public void Review(int slot, Action done) => OpenSheet(slot, true, done);

    /// <summary>The open name request, if any.</summary>
    private TextRequest? _nameRequest;
    /// <summary>
    /// The byte buffer being edited in place; Named checks its first byte for an empty entry.
    /// </summary>
    private byte[]? _named;
    private int _nameLength;
    private Action? _nameDone;
    /// <summary>
    /// Chooses both the request's form and whether the bell rings again on a re-ask. NameItem sets
    /// it false and EditName sets it true.
    /// </summary>
    private bool _nameBell;
    /// <summary>The cue a request's window comes up with, rung as a member's name is asked.</summary>
    private const int Bell = 25;

    public void EditName(PartyMember member, string title, Action done)
    {
        // A member's name is entered with the bell; an item's writer passes it silent.
        _nameBell = true;
        // The bell is rung before the request opens.
        Sounds.Play(Bell);
        EditText(member.Name, member.NameText, NameLength, title, done);
    }

    private const int ItemNameLength = 20;

    private void EditText(byte[] name, string first, int length, string title, Action done)
    {
        // These fields hold the edit until Named sees the request close.
        _named = name;
        _nameLength = length;
        _nameDone = done;
        // The request writes into the given buffer, limited to the given length.
        _nameRequest = new TextRequest(title, first, length, new ClassicRequestLayout(), name, Sounds,
            _nameBell ? TextRequestForm.Name : TextRequestForm.ItemName);
    }

    /// <summary>An empty name asks again; otherwise the name is upper-cased and the edit ends.</summary>
    private void Named(TextRequest request)
    {
        // Called when the name request closes. The buffer has already been written by the request.
        var name = _named!;
        // A leading zero byte means nothing was entered. For example, clearing the field and
        // confirming leaves name[0] == 0.
        if (name[0] == 0)
        {
            if (_nameBell)
            {
                Sounds.Play(Bell);
            }
            // Re-asks with the same prompt and length but an empty starting text, and leaves the
            // done action pending.
            _nameRequest = new TextRequest(request.Prompt, "", _nameLength, new ClassicRequestLayout(), name,
                Sounds, _nameBell ? TextRequestForm.Name : TextRequestForm.ItemName);
            return;
        }
        _nameRequest = null;
        // Upper-casing is applied to member and item names alike, once the entry is not empty.
        NpcReplyText.UpperCaseName(name);
        // The done action runs after the request slot is cleared, so it may open another request.
        _nameDone?.Invoke();
    }

    public Tavern? Tavern { get; private set; }
    public TownBuilding? Building => _building;
    private TownBuilding? _building;
    private BuildingContent? _buildings;
    private const int WorldStateBytes = 4096;
    private const int NameLength = 14;
    /// <summary>The first string id of the spell names.</summary>
    private const int SpellNameBase = 9000;
    private const string ArmoryFile = "D6SMIT";
    private const string PathsFile = "SSPATH.DAT";
    private Graveyard? _graveyard;
    private GuideScene? _guide;
    private TownFiles _shopFiles;
    private TownJournals? _journals;

    /// <summary>The buildings' content, loaded on first use.</summary>
    private BuildingContent Buildings => _buildings ??= BuildingContent.Load(Files,
        ExeImage.Open(Files.Read(ExeName)), TextReaders.ReadStrings(Files.Read("D6STRING.DAT")));

    public bool OriginalLimits { get; set; }
    public TownContent HubContent => _town;

    /// <summary>The guide's scene, while it is open.</summary>
    public GuideScene? Guide => _guide;

    public int WideColumns { get; set; }

    public void OpenGuide()
    {
        // The greeting flag is cleared even when the scene cannot open, so leaving the Inn does
        // not try again.
        GarethGreeting = false;
        // Without the guide's script the scene cannot open.
        if (Buildings.Scripts.Count <= 21)
        {
            // Noted in Asked in place of the scene; the hub stays as it was.
            Asked.Add("guide's script");
            return;
        }
        var (equipment, inventory) = _content.Items(Random);
        // Script 21 is the guide's talk, and the scene follows the steered member.
        _guide = new GuideScene(GuildmasterTalk(21, equipment, inventory), Party.Steered);
        // Records in the working files the time the guide greeted the party.
        Folder.GarethGreets(NewGameWorld.StartSeconds());
    }

    /// <summary>Whether the buildings' voices are silenced.</summary>
    public bool SpeechOff { get; set; }

    private void InnTurn(Inn inn, ScreenPointer pointer, int elapsed)
    {
        inn.Turn(pointer, elapsed);
        // Nothing changes until the Inn reports that the party left.
        if (!inn.Left) return;
        OpenHub(Town);
        // The guide opens over the new hub only when the greeting flag is set and someone is in
        // the party.
        if (GarethGreeting && Party.Count > 0)
        {
            OpenGuide();
        }
    }

    private void GuideTurn(GuideScene guide, TownScreen hub, ScreenPointer pointer, int elapsed, IReadOnlyList<byte> typed)
    {
        guide.Turn(pointer, hub.OnSkull(pointer), elapsed, typed);
        if (!guide.Left) return;
        // The guide's Asked notes are kept, the journal reconciles, and the talk is closed before
        // the scene is dropped.
        Asked.AddRange(guide.Asked);
        Journals.Close(Party);
        guide.Talk.Close();
        _guide = null;
    }

    private QUAVIRA.HostApi.ScreenFrame GuideFrame(GuideScene guide, TownScreen hub)
    {
        return hub.GuideFrame(guide.Dialog.Pixels, TownDialogLines.Of(guide.Talk, guide.Dialog, _content.DialogFont,
                15));
    }

    /// <summary>The shops' files; setting them reads the guild back and copies it to the archive.</summary>
    public TownFiles ShopFiles
    {
        get => _shopFiles;
        set
        {
            // Assigning new shop files reads the guild from them into the party and mirrors it
            // into the archive, in that order.
            _shopFiles = value;
            value.ReadGuild(Party.Guild);
            CopyGuildToArchive();
        }
    }

    /// <summary>Takes the guild back from the archive and writes it to the shops' files.</summary>
    public void RestoreGuild()
    {
        // The archive's warship and unique bits are taken into the party guild, then written to
        // the shop files.
        Party.Guild.Warship = Folder.Files.Warship;
        Party.Guild.Unique = (uint)Folder.Files.UniqueBits;
        _shopFiles.WriteGuild(Party.Guild);
    }

    /// <summary>Keeps the guild in the archive too, so the next return reads what this trip left.</summary>
    public void SaveGuild()
    {
        // The archive copy is made before the shop files are written, so both hold the same guild.
        CopyGuildToArchive();
        _shopFiles.WriteGuild(Party.Guild);
    }

    private void CopyGuildToArchive()
    {
        Folder.Files.Warship = Party.Guild.Warship;
        // Unique is held as uint on the guild and as int in the archive, and it is cast each way.
        Folder.Files.UniqueBits = (int)Party.Guild.Unique;
    }

    /// <summary>Opens a building's guildmaster with their script and lets the player walk out.</summary>
    private bool Open(int gm, IBuildingRules rules)
    {
        var general = Buildings;
        // With an empty party, or a guildmaster index past the loaded scripts, the building does
        // not open. The screen is noted, the hub reopens, and false tells the caller to skip the
        // shop's own Open.
        if (Party.Count == 0 || gm >= general.Scripts.Count)
        {
            Asked.Add(rules.Screen.ToString());
            OpenHub(Town);
            return false;
        }
        // The hub is cleared so that Turn routes to the building.
        _hub = null;
        var (equipment, inventory) = _content.Items(Random);
        _building = new TownBuilding(Party, inventory, GuildmasterTalk(gm, equipment, inventory), rules,
            new ClassicBuildingLayout(_content.PanelFont ?? FontMetrics.None), this, Sounds);
        return true;
    }

    /// <summary>The guildmaster's talk for a building, with its voice and the party's journal.</summary>
    private Func<IBuildingSeams, BuildingTalk> GuildmasterTalk(int gm, Equipment equipment, Inventory inventory)
    {
        var content = Buildings;
        // One journal is opened per building and shared by its talk; LeaveBuilding or the guide's
        // exit closes it.
        var journal = Journals.Open(Party);
        // The talk is built when the building passes its seams, and each build makes its own voice
        // and speech queue.
        return seams =>
        {
            var (voice, queue) = MakeVoice();
            return new BuildingTalk(gm, content.Names[gm], content.Scripts[gm], Party, States,
                Folder.NpcStatus, inventory, _content.Levels(Random), _content.Spells,
                Restricted(inventory, equipment, content), Random, seams, journal, content.Keywords,
                Messages)
            { Speech = queue, Voice = voice, Stock = Stock };
        };
    }

    public ShopTrade? OpenTrade { get; private set; }

    private (WalkSpeechDriver, SpeechQueue) MakeVoice()
    {
        var voice = new WalkSpeechDriver(Files.Exists, path => QUAVIRA.Content.Sound.SpeechFiles.PlayMs(Files.Read(path)),
            Sounds)
        {
            // SpeechOff is copied when the voice is made, so a later change does not reach a talk
            // that is already open.
            SoundOff = SpeechOff,
        };
        // The speech folders come from the paths file when it exists, and from the defaults
        // otherwise.
        var folders = Files.Exists(PathsFile) ? QUAVIRA.Content.Sound.SpeechFiles.Folders(Files.Read(PathsFile))
            : SpeechFolders.Default;
        var queue = new SpeechQueue(voice, _ => 0, folders);
        return (voice, queue);
    }

    private TownJournals Journals => _journals ??= new TownJournals(() => Folder);

    /// <summary>The trade a building's shop runs, kept in OpenTrade.</summary>
    private ShopTrade Trade(BuildingContent content)
    {
        // Each trade gets its own equipment helper from the shared random source.
        var equipment = _content.Items(Random).Item1;
        var prices = new ShopPrices(_content.ItemKinds, content.ArmourShares);
        var enchanting = new Enchanting(_content.ItemKinds, _content.Levels(Random), content.ArmourShares);
        var buying = new ShopBuying(prices, equipment, _content.ItemKinds);
        var trade = new ShopTrade(prices, buying, _content.ItemKinds, equipment, content.GuildSpecials,
            building => new Training(building.Party.Records, _content.Characters,
                building.Inventory, _content.Levels(Random), new GuildAnswers(building)))
        { Enchanting = enchanting };
        // OpenTrade always holds the most recently built trade, even if the building then fails to
        // open.
        OpenTrade = trade;
        return trade;
    }

    /// <summary>Closes the building and its talk, saves the party and the guild, and returns to the hub.</summary>
    private void LeaveBuilding()
    {
        // The building's notes are collected first, then the shop in use closes before the talk.
        Asked.AddRange(_building!.Asked);
        (_building.Rules as Shipyard)?.Close();
        (_building.Rules as GuildShop)?.Close();
        (_building.Rules as ModeShop)?.Close();
        _building.Talk.Close();
        _building = null;
        // The journal reconciles what the building wrote.
        Journals.Close(Party);
        // The local party is saved to the roster, and then the guild to the archive and the shop
        // files, before the hub returns.
        TownReturn.SaveLocalParty(Roster, Party);
        SaveGuild();
        OpenHub(Town);
    }

    void ITownBuildingSeams.Review(int member, Action closed) => OpenSheet(member, false, closed);

    void ITownBuildingSeams.NameItem(InventoryItem item, string title, Action closed)
    {
        // An item's name is edited in place, without the bell.
        _nameBell = false;
        // The item's current name is shown as the starting text, limited to ItemNameLength.
        EditText(item.Name, System.Text.Encoding.Latin1.GetString(item.Name).Split('\0')[0], ItemNameLength, title,
            closed);
    }

    public void Ask(string text, bool question, Action<int> answered)
    {
        // A plain statement (not a question) is shown as a warning.
        _request = new ButtonRequest(text, new ClassicRequestLayout(), Sounds, warning: !question);
        _answered = answered;
    }

    public void Revert()
    {
        // The roster and guild are rolled back only when the working files return a stored roster.
        // Otherwise nothing changes.
        var stored = Folder.Revert();
        if (stored is not null)
        {
            Roster.Restore(stored);
            RestoreGuild();
        }
    }

    /// <summary>Whether Escape does something here: the name request, a creation text request, or the
    /// guide's scene over the hub.</summary>
    public bool TakesEscape => _nameRequest is not null
        || (_request is null && (_creation is { } creation
            ? creation.Request is TextRequest
            : _sheet is null && _building is null && _graveyard is null && _guide is not null && _hub is not null));

    /// <summary>A dropped item, offered back to the Smithy's stock of this town.</summary>
    public void Dropped(InventoryItem item)
        => TownStockFile.Dropped(item, _content.ItemKinds, Stock.List[Town], Buildings.SmitStock,
            _shopFiles, TownStockFile.Name(ArmoryFile, Town));

    /// <summary>The restricted items a talk buys, with the armour cap's overflow.</summary>
    private RestrictedItems Restricted(Inventory inventory, Equipment equipment, BuildingContent content)
        => new(inventory, equipment, content.ArmourShares, (Strings.Text(7004), Strings.Text(7005)));

    private ItemUse ItemUse(Equipment equipment, ItemNoticeBoard board)
    {
        var rows = _content.SpellRows;
        // Spell rows map to string ids from SpellNameBase; a row whose Id is 1 uses string 9000,
        // and Id 5 uses 9004.
        var words = new TaughtLines(Strings, row => Strings.Text(SpellNameBase + rows[row].Id - 1));
        var seams = new TownItemUse(board, words);
        return new ItemUse(_content.ItemKinds, _content.Spells,
            id => SpellRules.ItemSpellRow(rows, id), equipment, new CreatureTable(),
            Party.Records, Random, seams, seams);
    }

    /// <summary>
    /// Requests that are not one of these four choices, such as text and button requests, fall back
    /// to an empty layout here. Frame draws those separately.
    /// </summary>
    private static ScreenLayout CreationLayout(PartyCreation creation) => creation.Request switch
    {
        PictureChoice picture => picture.Layout,
        AbilityPoints points => points.Layout,
        SkillChoice skills => skills.Layout,
        SpellChoice spells => spells.Layout,
        _ => ScreenLayout.Empty,
    };

    // Notices nobody reads.
    private sealed class NoNotices : IItemNoticeSeams { public void Notice(ItemNotice notice) { } }

    /// <summary>The town's answers to item use: notices go to the board, the rest is logged.</summary>
    private sealed class TownItemUse(ItemNoticeBoard board, TaughtLines words)
        : IItemUseSeams, IItemNoticeSeams
    {
        /// <summary>
        /// Teaching lines and notices are posted to the sheet's notice board.
        /// </summary>
        private readonly ItemNoticeBoard _board = board;
        private readonly TaughtLines _words = words;
        /// <summary>Every logged line, for inspection.</summary>
        public List<string> Lines { get; } = [];

        public void Taught(int kind, Teaching how)
        {
            // Each teaching is logged and its line and story are put on the board.
            Lines.Add($"taught {kind}");
            var (line, story) = _words.Of(how);
            _board.Teach(line, story);
        }

        /// <summary>
        /// Worn-slot redraws, sheet notices and creature copies have no effect in town.
        /// </summary>
        public void RedrawWornSlot(PartyMember member, int slot) { }

        /// <summary>
        /// Curses are only logged, with the member and the line; the value is not kept.
        /// </summary>
        public void CurseLine(int member, CurseLine line, int value) => Lines.Add($"curse {member} {line}");

        public void CurseKills(int member) => Lines.Add($"curse kills {member}");

        public void TellSheet(int member) { }

        public void CopyAbilityToCreature(int member, int ability, short score) { }

        /// <summary>
        /// Trait queries answer from the shared empty instance.
        /// </summary>
        public ITraitQueries Traits => NoTraits.Instance;

        public void Notice(ItemNotice notice) => _board.Post(notice);
    }

    public void Graveyard()
    {
        // Slots 0 to 14 whose roster value is 1 count as dead. They are picked before the revert
        // below, so the list follows the roster as it was.
        var dead = Enumerable.Range(0, 15).Where(slot => Roster.Values[slot] == 1).ToList();
        // If the working files hold a stored roster, it replaces the current one before the dead
        // are moved.
        var stored = Folder.Revert();
        if (stored is not null)
        {
            Roster.Restore(stored);
        }
        TownReturn.ToGraveyard(Roster, Party, dead);
        // The roster after the move becomes the new adventure start.
        Folder.AdventureBegins(Roster.Bytes());

        var graves = new List<(string Name, int Face)>();
        // Names and portraits are read from the roster after the revert and the move.
        graves.AddRange(dead.Select(slot => Roster.Read(slot)).Select(member
            => (member.NameText, WorldValues.DeadPortrait(member))));
        OpenGraveyard(graves);
    }

    /// <summary>The Graveyard over an already-composed grave list.</summary>
    public void OpenGraveyard(IReadOnlyList<(string Name, int Face)> graves)
    {
        _hub = null;
        // The hub is cleared so that Turn routes to the graveyard.
        _graveyard = new Graveyard([.. graves.Select(g => new Grave(g.Name, g.Face))], Sounds);
    }

    /// <summary>The Graveyard scene, while it is open.</summary>
    public Graveyard? Graves => _graveyard;

    private void GraveyardTurn(Graveyard graves, ScreenPointer pointer)
    {
        graves.Turn(pointer);
        if (graves.Done)
        {
            // Once the graveyard scene is done, the hub of the current town reopens.
            _graveyard = null;
            OpenHub(Town);
        }
    }

    private void HubTurn(TownScreen hub, ScreenPointer pointer, int elapsed)
    {
        hub.Hub.Turn(pointer, elapsed);
        // Town follows the hub each turn, so later reopens and buildings use the town the player
        // is now in.
        Town = hub.Hub.Town;
        var stage = hub.Hub.Stage;
        // While the hub stays on its own stage, nothing else happens this turn.
        if (stage == GameStage.TownHub)
        {
            return;
        }
        if (stage == GameStage.Inn)
        {
            OpenInn();
            return;
        }
        // The spoke arrow pressed on a lit arrow picks the level and the entry the party steps through.
        if (stage == GameStage.World)
        {
            // The current town and the spoke entry pick the level and its entry.
            var (level, entry) = TownGates.Leads(hub.Hub.Town, hub.Hub.SpokeEntry, hub.Hub.Town);
            if (CanEnter(level))
            {
                // Only an enterable level clears the hub and sets Gate. The host reads Gate and
                // leaves through it.
                _hub = null;
                Gate = (level, entry);
                return;
            }
            // A level that cannot be entered is noted, and the hub reopens below.
            Asked.Add($"level {level}, entry {entry}");
        }
        else if (stage == GameStage.MainMenu)
        {
            Quit = true;
            return;
        }
        else if (stage is GameStage.TownHall or GameStage.Armory or GameStage.Temple
            or GameStage.MagicShop or GameStage.Tavern or GameStage.Shipyard or GameStage.PawnShop or GameStage.Dojo)
        {
            OpenBuilding(hub.Hub.Stage);
            return;
        }
        else if (stage == GameStage.LoadGame)
        {
            _hub = null;
            // The hub is cleared and the host is expected to answer with Restore or LoadRefused.
            LoadAsked = true;
            return;
        }
        else
        {
            Asked.Add($"stage {hub.Hub.Stage}");
        }
        // Reached only for a refused level or an unknown stage. The hub's notes are kept and a
        // fresh hub replaces it.
        Asked.AddRange(hub.Asked);
        OpenHub(Town);
    }

    /// <summary>
    /// Lets the host open a building by its raw stage number.
    /// </summary>
    public void OpenBuilding(int gameState) => OpenBuilding((GameStage)gameState);

    public Shipyard? Shipyard { get; private set; }

    /// <summary>Opens a building's guildmaster scene by its stage.</summary>
    public void OpenBuilding(GameStage stage)
    {
        var content = Buildings;
        // The welcome is played before the switch, for every stage including the default's -1.
        Sounds.Play(Welcome(stage));
        switch(stage)
        {
            case GameStage.Tavern:
                // Tavern and Shipyard keep their latest instance even when Open refuses the
                // building.
                Tavern = new Tavern(content.TavernBalls, Random);
                this.Open(content.TavernGuildmasters[Town], Tavern);
                break;
            case GameStage.Shipyard:
                Shipyard = new Shipyard(Town, Stock, content.YardStock, ShopFiles, content.YardBalls,
                    Trade(content).Buying);
                // The shipyard's own Open runs only after the guildmaster scene actually opened;
                // the shop branches below do the same.
                if (this.Open(content.YardGuildmasters[Town], Shipyard)) { Shipyard.Open(); }
                break;
            case GameStage.TownHall: this.Open(content.HallGuildmasters[Town], new TownHall(Stock,
                _content.ItemKinds, content.HallBalls)); break;
            case GameStage.PawnShop or GameStage.Dojo:
            {
                // Pawnshop and Dojo share one GuildShop shape and differ only in screens, guild
                // number, stock file and content.
                var pawnshop = stage == GameStage.PawnShop;
                var shop = new GuildShop(pawnshop
                    ? new(BuildingScreen.PawnShop, BuildingScreen.PawnTrade, Guild(content, 3), "D6PAWN",
                        content.PawnStock, content.PawnBalls)
                    : new(BuildingScreen.Dojo, BuildingScreen.DojoTrade, Guild(content, 4), "D6DOJO",
                        content.DojoStock, content.DojoBalls), Town, Stock, ShopFiles, Trade(content));
                if (this.Open(pawnshop ? content.PawnGuildmasters[Town]
                    : content.DojoGuildmasters[Town], shop)) { shop.Open(); }
                break;
            }
            case GameStage.Armory or GameStage.MagicShop:
            {
                // Armory and Magic Shop share ModeShop. Only the Magic Shop has an enchant screen
                // and a name title; the Armory passes its list screen, no entries and an empty
                // title in those places.
                var mage = stage == GameStage.MagicShop;
                var shop = new ModeShop(mage
                    ? new(BuildingScreen.MagicShop, Guild(content, 1), "D6MAGE", content.MageStock,
                        content.MageBalls.MageBall, new(BuildingScreen.MageList,
                        [3, 4, 61, 7], content.MageBalls.MageList,
                        BuildingScreen.MageEnchant, content.MageBalls.MageEnchant, content.ShopLines.MageNameTitle))
                    : new(BuildingScreen.Armory, Guild(content, 0), ArmoryFile, content.SmitStock,
                        content.SmitBalls.SmitBall, new(BuildingScreen.ArmoryList,
                        [3, 4, 5, 7], content.SmitBalls.SmitList,
                        BuildingScreen.ArmoryList, [], "")), Town, Stock, ShopFiles, Trade(content));
                if (this.Open(mage ? content.MageGuildmasters[Town]
                    : content.SmitGuildmasters[Town], shop)) { shop.Open(); }
                break;
            }
            case GameStage.Temple:
            {
                // The temple's balls, purchases and two titles come together from the loaded
                // content.
                var (balls, purchases, sellTitle, manaTitle) = content.TempleBalls;
                var temple = new TempleKind(Guild(content, 2), balls, new(BuildingScreen.TempleList,
                    [0, 54, 0, 73], purchases, BuildingScreen.TempleBless, sellTitle,
                    content.ShopLines.TempleNameTitle), BuildingScreen.TempleRites, manaTitle,
                    content.ShopLines.RiteLines, content.ShopLines.Abilities);
                this.Open(content.TempleGuildmasters[Town], new Temple(temple, Town, Stock, Trade(content),
                    Roster, Random));
                break;
            }
            // Any other stage is noted and the hub reopens.
            default: Asked.Add($"stage {stage}"); OpenHub(Town); break;
        }
    }

    /// <summary>The guildmaster's opening welcome, played when the building opens.</summary>
    private static int Welcome(GameStage stage) => stage switch
    {
        GameStage.Armory => 666,
        GameStage.MagicShop => 667,
        GameStage.Temple => 668,
        GameStage.Tavern => 669,
        GameStage.TownHall => 670,
        GameStage.Dojo => 671,
        GameStage.PawnShop => 672,
        GameStage.Shipyard => 673,
        _ => -1,
    };

    /// <summary>The guild screens per building — Smithy, Mages' Guild, Temple, Pawnshop, Dojo.</summary>
    private static GuildKind Guild(BuildingContent content, int guild)
    {
        // Guilds 0 to 3 pick Smithy, Mages' Guild, Temple and Pawnshop buttons. Any other number
        // gets the Dojo buttons.
        BuildingScreen[] buttons = guild switch
        {
            0 => [BuildingScreen.ArmoryGuild, BuildingScreen.ArmorySpecials, BuildingScreen.ArmoryRoles, BuildingScreen.ArmoryTraining],
            1 => [BuildingScreen.MageGuild, BuildingScreen.MageSpecials, BuildingScreen.MageRoles, BuildingScreen.MageTraining],
            2 => [BuildingScreen.TempleGuild, BuildingScreen.TempleSpecials, BuildingScreen.TempleRoles, BuildingScreen.TempleTraining],
            3 => [BuildingScreen.PawnGuild, BuildingScreen.PawnSpecials, BuildingScreen.PawnRoles, BuildingScreen.PawnTraining],
            _ => [BuildingScreen.DojoGuild, BuildingScreen.DojoSpecials, BuildingScreen.DojoRoles, BuildingScreen.DojoTraining],
        };
        // The guild number also indexes GuildBalls, so it must be within that list.
        return new(guild, buttons[0], buttons[1], buttons[2], buttons[3], content.GuildBalls[guild]);
    }

    /// <summary>Starts the adventures over: the roster is reset and the guild cleared.</summary>
    public void ResetAdventures()
    {
        // The working files reset before the party returns to the Inn and the roster is rebuilt.
        Folder.ResetAdventures();
        PartyToInn();
        var equipment = _content.Items(Random).Item1;
        RosterReset.Run(Roster, _content.ItemKinds, equipment, _content.Maker(Random));
        // A new start sets the guide's greeting for the next time the party leaves the Inn.
        GarethGreeting = true;
        Party.HasWarship = false;
        Party.Guild.Unique = 0;
        // The cleared guild is written to both the archive and the shop files.
        SaveGuild();
    }

    private LevelUpScreen? Rise(int member, Creature creature, Equipment equipment)
    {
        // Level-up runs only with the classic sheet layout; with any other layout, the sheet gets
        // null.
        if (_content.SheetLayout is not ClassicSheetLayout classic)
        {
            return null;
        }
        // With no record in the member's slot, no level-up page is made.
        if (Party.Records[member] is not { } character)
        {
            return null;
        }
        var layout = new ClassicCreationLayout(classic,
            name => _content.PanelFont?.StrWidth(name) ?? 0);
        var screen = new LevelUpScreen(member, character, creature,
            new(layout, _content.Creation, _content.Index, _content.Spells, _content.SpellName, Strings, Sounds));
        var levels = new Levels(_content.Characters, _content.Spells, _content.Index, new CreatureTable(),
            Random, screen);
        // The screen serves as its own seams for levels and equipment, and it starts right away,
        // so it can be returned ready to run.
        screen.Start(new(levels, equipment, Random, screen, screen, Sounds));
        return screen;
    }

    private void RiseTurn(TownSheet sheet, LevelUpScreen rise, ScreenPointer pointer, int elapsed)
    {
        rise.Turn(pointer, elapsed);
        if (rise.Done)
        {
            // Clearing Rising hands the turn back to the sheet on the next frame.
            sheet.Rising = null;
        }
    }

    private ScreenFrame RiseFrame(TownSheet sheet, LevelUpScreen rise)
    {
        // The sheet's panel for the rising member and page is drawn first, with the level-up
        // values laid over it.
        return _frame.Frame(ScreenKind.MemberSheet, (int)rise.Page, rise.Member,
            sheet.Panel(rise.Member, rise.Page).Concat(LevelUpValues.Elements(rise)).ToArray());
    }
}
