using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Screens;
using QUAVIRA.Content.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// Everything party creation reads from the game files: the exe tables,
/// the item kinds, the fonts, the messages, the sheet and the creation screen.
/// </summary>
public sealed record CreationContent(
    CharacterTables Characters,
    CreationTables Creation,
    IReadOnlyList<ItemKind> ItemKinds,
    IReadOnlyList<IconSize> Icons,
    IReadOnlyList<SpellPlace> Spells,
    Func<int, string> SpellName,
    CreationTexts Texts,
    ICreationLayout Layout,
    InnTexts InnTexts)
{
    /// <summary>The spell rows by id, for <see cref="Levels"/> and the handbook.</summary>
    public SpellIndex Index { get; } = SpellIndex.Of(Spells);

    /// <summary>The spell code bits party creation works on.</summary>
    public IReadOnlyList<SpellFacts> SpellRows { get; init; } =
        Array.Empty<SpellFacts>();

    /// <summary>The text window's font.</summary>
    public FontMetrics PanelFont { get; init; } = null!;

    /// <summary>Every system message.</summary>
    public TextPak Messages { get; init; } = null!;

    /// <summary>The dialog window's font.</summary>
    public FontMetrics DialogFont { get; init; } = null!;

    /// <summary>The layout of the sheet the party sits on.</summary>
    public ISheetLayout SheetLayout { get; init; } = null!;

    /// <summary>The string table, for the editor's rename and delete lines.</summary>
    public StringTable Strings { get; init; } =
        new(Array.Empty<StringEntry>(), Array.Empty<byte>());

    /// <summary>The rename window's line, string 5066.</summary>
    public string RenameTitle { get; init; } = "";

    /// <summary>The delete window's three lines, strings 2785, 2714 and 2786.</summary>
    public (string Ask, string Of, string Again) DeleteTexts { get; init; }
        = ("", "", "");

    /// <summary>Read everything party creation needs off the loaders the shell already has.</summary>
    public static CreationContent Load(IGameFiles files)
    {
        // The exe is read once; the same bytes feed both the image view and the table reader.
        var image = files.Read(ExeName);
        var exe = ExeImage.Open(image);
        var tables = GameExeTables.Read(image);

        var strings = TextReaders.ReadStrings(files.Read("D6STRING.DAT"));
        var spells = ItemExeTables.SpellPlaces(tables.Spells);
        // The mask picture and the panel font each feed two separate ClassicSheetLayout objects,
        // one inside the creation layout and one as SheetLayout.
        var panels = IndexedPictureReader.Read(
            files.Read("SPELLMASK.BMP"), "SPELLMASK.BMP");
        var font = TextReaders.ReadFont(files.Read("D6FNT47.FNT"), "D6FNT47.FNT");

        // The spell-name lambda takes a row in spells, not a spell id: string index is SpellNames
        // + id - 1, so a row whose spell id is 1 reads string 9000 and id 12 reads 9011.
        var content = new CreationContent(
            CharacterExeTables.Read(exe),
            CreationExeTables.Read(exe),
            ItemRulesReader.Read(files.Read(ItemFile)),
            ItemExeTables.IconSizes(exe),
            spells,
            Row => strings.Text(SpellNames + spells[Row].Id - 1),
            CreationTexts.From(strings.Text),
            new ClassicCreationLayout(new ClassicSheetLayout(panels, font), font.StrWidth),
            InnTexts.From(strings.Text))
        {
            // SpellRows keeps only id, level, flags, school, targeting and the target need from
            // each exe spell row, in exe order.
            SpellRows = [.. tables.Spells.Select(s => new SpellFacts(s.Id, s.Level, s.Flags)
            {
                School = (sbyte)s.School, Targeting = (byte)s.Targeting, NeedsTarget = s.NeedsTarget,
            })],
            SheetLayout = new ClassicSheetLayout(panels, font),
            PanelFont = font,
            Messages = TextReaders.ReadMessages(files.Read("TEXTPAK.000")),
            DialogFont = TextReaders.ReadFont(files.Read("D6FNT57.FNT"), "D6FNT57.FNT"),
            Strings = strings,
            RenameTitle = strings.Text(5066),
            DeleteTexts = (strings.Text(2785), strings.Text(2714),
                           strings.Text(2786)),
        };
        return content;
    }

    private const string ExeName = "deep6.exe", ItemFile = "D6ITEM.DAT";

    /// <summary>The spell names' base index in the string table.</summary>
    private const int SpellNames = 9000;
    /// <summary>The item-speech table's base index.</summary>
    private const int SpokeStrings = 5000;

    /// <summary>The new member's rolls and kit, in the game's order.</summary>
    public NewMember Rules(GameRandom random)
    {
        // Items runs before Levels and both take the same random, as does NewMember; keep this
        // order so whatever each draws comes off the stream in the game's order.
        var (equipment, inventory) = Items(random);
        return new NewMember(Characters, Creation, Levels(random), equipment, inventory, random);
    }

    /// <summary>The new member's level spells.</summary>
    public Levels Levels(GameRandom random) =>
        new(Characters, Spells, Index, new CreatureTable(), random, new OutsideTheWorld());

    /// <summary>The new member's kit.</summary>
    public Inventory Inventory(GameRandom random) => Items(random).Inventory;

    /// <summary>Equipment and inventory, built once on the same item roller.</summary>
    public (Equipment Equipment, Inventory Inventory) Items(GameRandom random)
    {
        var maker = Maker(random);
        // Each Levels call builds a new Levels, so the one TownSpells asks differs from the one
        // Rules hands to NewMember, though both share the stream.
        var town = new TownSpells(SpellRows, Levels(random));
        // The same TownSpells answers both the spell-index and spell-seam roles.
        var equipment = new Equipment(maker, Icons, Spells, town, town);
        // Equipment and inventory share one maker; the inventory starts empty, with a null
        // argument, on the same stream.
        return (equipment, new Inventory(maker, equipment, Icons, [], null, random, new OutsideTheWorld()));
    }

    /// <summary>One item roller on the game's one deterministic stream.</summary>
    public ItemMaker Maker(GameRandom random) =>
        new(ItemKinds, Dice => Dice.Roll(random));

    /// <summary>
    /// A fresh party-creation screen, on the content the shell loaded, with
    /// the layout the content carries.
    /// </summary>
    public PartyCreation Begin(GameRandom random, IRequestLayout requests, int slot,
        int town, SoundCues? sounds = null) =>
        new(Rules(random), Layout, requests, Texts, Index, Spells, SpellName, slot, town, sounds);

    /// <summary>The item spell lookups party creation answers.</summary>
    private sealed class TownSpells(IReadOnlyList<SpellFacts> rows, Levels levels)
        : IItemSpellIndex, IItemSpellSeams
    {
        /// <summary>
        /// The row lookup works on SpellRows, the flag copies, not on the spell places.
        /// </summary>
        public int ItemSpell(int id) => SpellRules.ItemSpellRow(rows, id);

        /// <returns>Always 0.</returns>
        public int HighestSpellLevel(PartyMember member) => 0;

        /// <summary>
        /// Only the school overload asks Levels; the other one always answers 0.
        /// </summary>
        public int HighestSpellLevel(PartyMember member, int school) =>
            levels.SpellLevel(member, school);
    }

    /// <summary>
    /// The world hooks a party-creation roll never reaches; each one that
    /// fires throws, since there is no world on the creation screen.
    /// </summary>
    private sealed class OutsideTheWorld : ILevelSeams, IInventorySeams
    {
        /// <summary>The error for a world rule reached off the world.</summary>
        private static InvalidOperationException Never() =>
            new("party creation reached a rule of the world");

        /// <summary>
        /// The status flag reads as 0 instead of throwing, so reading it during creation does not
        /// stop a roll.
        /// </summary>
        public int StatusFlag => 0;

        public void SendHitPoints(int member, int gain) => throw Never();

        public void HitPointsLine(int gain) => throw Never();

        /// <summary>
        /// Left empty rather than throwing, so a roll that reports an item carries on.
        /// </summary>
        public void TellItem(int member, int slot)
        {
        }

        public void DropInWorld(int kind, int member, bool lifted, InventoryItem item) => throw Never();

        public bool LocalPlayerInWorld() => throw Never();

        public bool KeepsSheet(int member) => throw Never();

        public void CopyArmorToCreature(int member, short armorClass, short shieldRating) => throw Never();

        public void ResetWeaponObject(int member, int kind) => throw Never();

        public void DetachItemObject(int member, int place) => throw Never();

        public void Redress(int member) => throw Never();
    }
}
