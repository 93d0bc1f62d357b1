/*
 * Builds the keyed texts, pictures, images and models that the screens draw for the current town
 * or walk state. `Of` and `Town` are the entry points. `Of` hands off to `Town` while at home;
 * otherwise it lays the open member sheet or the save/load screen over the last captured overlay.
 * `Town` stacks layers: the steered member's gold, the building's list, dialog, inn, graveyard and
 * finally the open sheet or level-up screen. Each layer is joined with `Merged`, where the later
 * layer's keys replace earlier ones. The sheet helpers (`Header`, `Inventory`, `Statistics`,
 * `Skills`) fill dictionaries handed to them, and two weak tables cache slot screenshots and
 * parsed save records for as long as their key objects live.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>The texts and pictures the screens show for the current state of the town or the walk.</summary>
public static class ScreenValues
{
    /// <summary>The sheet's first line (strings 2736-2738): ordinal level and role, a high
    /// level and role, or the role before the first level.</summary>
    private const int LevelLine = 2736;
    private const int HighLevelLine = 2737;
    private const int FirstLevelLine = 2738;

    /// <summary>The size, age and hit point lines of the sheet.</summary>
    private const int SizeLine = 2739;
    private const int AgeLine = 2740;
    private const int HitPointLine = 2741;

    /// <summary>The ordinals, index levels 1-9.</summary>
    private const int Ordinals = 1900;

    /// <summary>Races, roles, sexes and alignments by their ids.</summary>
    private const int Races = 1300;

    /// <summary>
    /// Each base is added to an id to pick a string, so role id 3 reads string 1403; the guild list
    /// uses the same base for its role names.
    /// </summary>
    private const int Roles = 1400;
    private const int Sexes = 1500;
    private const int Alignments = 1600;

    /// <summary>The general statuses in the middle of the window.</summary>
    private const int States = 2100;

    /// <summary>Only general exhaustion shows in the middle of the window.</summary>
    private const int Fatigues = 2300;

    /// <summary>Statistics screen strings: the attributes (consecutive from 1100).</summary>
    private const int Abilities = 1100;
    /// <summary>
    /// Each resistance kind from `StatsResistances` is added to this base, so kind 10 reads string
    /// 9960.
    /// </summary>
    private const int ResistanceNames = 9950;
    private const int SkillNames = 1800;
    private const int TraitNames = 2400;
    /// <summary>
    /// Filled with the carried weight and the capacity, both divided by ten.
    /// </summary>
    private const int WeightLine = 5064;
    /// <summary>
    /// Seven consecutive strings, one per statistics row, in the order of the row keys in
    /// `Statistics`.
    /// </summary>
    private const int StatNames = 2816;

    /// <summary>The eight resistance rows of the statistics column; kind 10 shows the
    /// average of four protections.</summary>
    private static ReadOnlySpan<int> StatsResistances =>
        [0, 1, 6, 10, 2, 3, 9, 4];

    /// <summary>Item slots below <see cref="FirstPack"/> show as pack cells, those from
    /// <see cref="FirstWorn"/> as worn slots.</summary>
    private const int FirstPack = 56;

    /// <summary>
    /// Slots 56 to 59 fall between the two ranges and paint nothing; slot 60 shows as `WornSlot:0`.
    /// </summary>
    private const int FirstWorn = 60;
    /// <summary>
    /// Compared as the unset marker not only for the portrait but also for gold, class, race, sex,
    /// alignment and the life state passed to `Header`.
    /// </summary>
    private const int NoPortrait = -1;

    /// <summary>The "Select %s" member roster hover format (ordinary 8610) and the
    /// portrait tag, <c>@x,y</c> marks the cell.</summary>
    private const int SelectsMember = 8610;

    /// <summary>
    /// The picture set name of the guild list's buttons; each button's index is the offer's role,
    /// or the role id itself.
    /// </summary>
    public const string RoleButtons = "rolebutton";

    /// <summary>
    /// Added to an offer's enchantment id to name it.
    /// </summary>
    private const int EnchantmentNames = 9300;
    private const int GoldWord = 5004;
    private const int GoldIcon = 101;
    /// <summary>
    /// Life states 1 to 5 each have a static icon; any other value shows none.
    /// </summary>
    private const int LastLifeIcon = 5;

    /// <summary>
    /// Set to "1" in `Town` whenever a member sheet is open over the home screen.
    /// </summary>
    public const string TownViewValue = "sheet.townView";

    /// <summary>
    /// Keyed weakly on the slot object, so a screenshot is converted once per slot and its texture
    /// is dropped with the slot.
    /// </summary>
    private static readonly ConditionalWeakTable<SaveSlot, TextureImage> SlotPictures = new();

    /// <summary>The saved members' records, parsed once per save.</summary>
    private static readonly ConditionalWeakTable<SaveGame, Dictionary<int, PartyMember>> SavedRecords = new();

    /// <summary>A screen over the walk or the town: the captured frame plus what the screen
    /// adds over its whole dialog, with the member's sheet while one is open over the walk.</summary>
    public static PanelValues Of(WalkGame game)
    {
        // At home, the town values replace the walk's entirely; the captured walk overlay isn't
        // used at all.
        if (game.AtHome && game.Home is { } home) return Town(home);
        // An open sheet takes precedence over the save/load screen. Its stack is parchment, then
        // the sheet, then the portrait hover lines, each over the one before.
        var sheet = game.Sheet?.Sheet;
        var over = sheet is { Closed: false }
            ? Merged(Merged(game.Parchment(sheet.Current.Member), Sheet(game, sheet)), WalkPortraitLines(game))
            : game.SaveLoad is { Closed: false } load ? SaveLoad(load) : PanelValues.Empty;
        // The captured overlay is the bottom layer, so anything the sheet or save screen sets wins
        // over it.
        return Merged(game.LastOverlay.Values, over);
    }

    /// <summary>Overlaid texts and images over others.</summary>
    private static PanelValues Merged(PanelValues under, PanelValues over)
    {
        // Copies of the under layer are filled, so neither input is changed. On a shared key the
        // over value is kept: if both set `sheet.hp`, the over text shows, and keys only the under
        // layer has survive.
        var texts = new Dictionary<string, string>(under.Texts);
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>(under.Pictures);
        foreach (var (key, value) in over.Texts)
        {
            texts[key] = value;
        }
        foreach (var (key, value) in over.Pictures)
        {
            pictures[key] = value;
        }
        var images = new Dictionary<string, TextureImage>(under.Images);
        foreach (var (key, value) in over.Images)
        {
            images[key] = value;
        }
        var models = new Dictionary<string, ScreenModel>(under.Models);
        foreach (var (key, value) in over.Models)
        {
            models[key] = value;
        }
        // The dictionaries are new, but the picture lists and texture images in them are the same
        // objects as in the inputs.
        return new PanelValues
        {
            Texts = texts,
            Pictures = pictures,
            Images = images,
            Models = models,
        };
    }

    /// <summary>The home screen over the home alone: its party row (or the name form, which
    /// takes its place), the building's list, the guide's and building's page-talk line,
    /// the steered member's sheet page 1.</summary>
    public static PanelValues Town(TownGame home)
    {
        // The name form takes over the whole screen: no gold, building list, dialog or sheet is
        // built while it is open.
        if (home.Creation is { } creation) return Creation(creation, home.Strings);
        // With an empty party there is no gold scroll. Otherwise the steered index picks the
        // record whose gold shows.
        var scroll = home.Party.Count > 0 ? ScrollGold(home.Party.Records[home.Party.Steered], home.Strings) : PanelValues.Empty;
        // Only one building list applies, chosen by the type of the building's rules in this
        // order.
        if (home.Building is { Rules: IItemScreen list } shop)
        {
            // The steered member is passed so items it already identified can show their
            // identified names.
            scroll = Merged(scroll, Items(shop, list, home.ItemKinds, home.Party.Count > 0 ? home.Party.Records[home.Party.Steered] : null));
        }
        else if (
            home.Building is { Rules: GuildRolesScreen or GuildTrainingScreen } guildScreen
        )
        {
            scroll = Merged(scroll, GuildList(guildScreen, home.Strings));
        }
        else if (home.Building is { Rules: EnchantScreen enchant } enchanter)
        {
            scroll = Merged(scroll, Enchantments(enchanter, enchant, home.ItemKinds, home.Strings));
        }
        else if (home.Building is { Rules: RitesScreen rites } temple)
        {
            scroll = Merged(scroll, Patients(temple, rites, home.Roster));
        }
        // The building's info lines go over its list, so they win on any shared key.
        scroll = home.Building is { } here ? Merged(scroll, TownInfoLines.Of(home, here)) : scroll;
        var dialog = new Dictionary<string, string>();
        // `OfType` drops empty (null) party records from the speaker names. The speaking side is
        // the building's talker, else the guide's.
        DialogSpeakers.Add(
            dialog,
            home.Party.Records.OfType<PartyMember>().Select(m => m.NameText),
            home.Building?.Talk.Name ?? home.Guide?.Talk.Name
        );
        DialogMessages.Town(dialog, home);
        scroll = Merged(scroll, new PanelValues { Texts = dialog });
        // The expanded dialog frame only shows for an active guide dialog with no building open.
        if (home.Building is null && home.Guide?.Dialog is { Active: true })
        {
            scroll = Merged(scroll, new PanelValues
            {
                Pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>
                {
                    ["dialog.expanded"] = TownDialogLines.Top,
                },
            });
        }
        // Inn values only show when nothing else covers the town: no hub, building, name form or
        // open sheet.
        if (home.Inn is { } inn && home.Hub is null && home.Building is null && home.Creation is null &&
            home.Sheet is not { Sheet.Closed: false })
        {
            scroll = Merged(scroll, InnValues.Of(inn, home.Roster, home.Strings));
        }
        if (home.Graves is { } graves)
        {
            scroll = Merged(scroll, GraveyardValues.Of(graves));
        }
        // Without an open sheet the town layers are complete.
        if (home.Sheet?.Sheet is not { Closed: false })
        {
            return scroll;
        }
        // The record can be null; the journal and sheet steps below check for that.
        var member = home.Party.Records[home.Sheet.Sheet.Current.Member];
        scroll = Merged(scroll, new PanelValues
        {
            Texts = new Dictionary<string, string> { [TownViewValue] = "1" },
        });
        // In town, the same record serves as both the live and the saved member for the journal.
        if (member is not null && home.Sheet.Sheet.Current is JournalBook journal)
        {
            var values = new Dictionary<string, string>();
            var replacements = new Dictionary<string, TextureImage>();
            JournalValues.Add(journal, member, member, home.Strings, values, replacements);
            scroll = Merged(scroll, new PanelValues { Texts = values, Images = replacements });
        }
        // Hover lines follow party order, and an empty slot gets an empty name.
        scroll = Merged(scroll, PortraitLines(
        [
            .. home.Party.Order.Select(m => home.Party.Records[m]?.NameText ?? ""),
        ],
            home.Strings));
        // An open level-up screen takes precedence over the sheet page. The rising record serves
        // as both the live and the saved member, and starts from an empty text dictionary.
        var rising = home.Sheet.Rising;
        var risingMember = rising is not null ? home.Party.Records[rising.Member] : null;
        return risingMember is not null
            ? Merged(scroll, Rising(rising!, risingMember, risingMember, LifeIcon(risingMember.Petrified), home.Strings, []))
            : member is not null
                ? Merged(scroll, Sheet(member, member, member.Petrified, LifeIcon(member.Petrified),
                    home.Sheet.Sheet, home.ItemKinds, home.Strings, home.Content.SpellRows))
                : scroll;
    }

    /// <summary>The ready scroll over it: the gold field and its coin icon at the bottom.</summary>
    private static PanelValues ScrollGold(PartyMember steered, StringTable strings) => new()
    {
        Texts = new Dictionary<string, string>
        {
            ["ready.word"] = strings.Text(GoldWord),
            ["ready.name"] = Number(steered.Gold),
        },
        Pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>
        {
            ["ready.icon"] = [new PanelPicture("item", GoldIcon)],
        },
    };

    /// <summary>The shop's item column: one picture and name per cell with an item.</summary>
    private static PanelValues Items(
        TownBuilding building,
        IItemScreen list,
        IReadOnlyList<ItemKind> kinds,
        PartyMember? member
    )
    {
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var texts = new Dictionary<string, string>();
        // Command 7 elements are the list's cells, and each element's argument indexes the list's
        // slots.
        foreach (
            var element in building.Layout.Elements.Where(e => e.Command == 7)
        )
        {
            var id = list.Items.Ids[element.Argument];
            // Id 0 and ids past the kind table mean no item, so that cell gets neither picture nor
            // name.
            if (id <= 0 || id >= kinds.Count)
            {
                continue;
            }
            // Pictures are keyed by list slot, names by the cell's corner. A cell at 40,12 gets
            // its name under `Item@40,12.name`.
            pictures["Item:" + Number(element.Argument)] = [new PanelPicture("item", kinds[id].Icon)];
            // The slot's identified entry is an index into the member's items. If that slot still
            // holds the same kind, the member's own name for it shows; otherwise the kind's raw
            // name does.
            var initial = list.Items.Identified[element.Argument];
            texts[
                $"Item@{Number(element.Area.Left)},{Number(element.Area.Top)}.name"
            ] =
                member is not null && initial >= 0 && initial < member.Items.Length && member.Items[initial].Id == id
                    ? ItemNames.InShop(member, initial, kinds).ToLowerInvariant()
                    : ShopItemName(kinds[id]);
        }
        return new PanelValues
        {
            Pictures = pictures,
            Texts = texts,
        };
    }

    /// <summary>The kind's name as the item data holds it, up to its first zero, lower-cased.</summary>
    private static string ShopItemName(ItemKind kind) =>
        Encoding.Latin1.GetString(kind.Name).Split('\0')[0].ToLowerInvariant();

    /// <summary>The guildhall's job list: the role buttons, in the window's shape.</summary>
    private static PanelValues GuildList(TownBuilding building, StringTable strings)
    {
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var texts = new Dictionary<string, string>();
        foreach (
            var element in building.Layout.Elements.Where(e => e.Command == 7)
        )
        {
            // The offer's picture plus its name; without a training offer, the role itself.
            var (picture, name) =
                building.Rules is GuildTrainingScreen training &&
                element.Argument < training.Training.Offers.Count
                    ? OfferPicture(training.Training.Offers[element.Argument], strings)
                    : (element.Argument, strings.Text(Roles + element.Argument));
            // On a roles screen the picture index equals the argument, so argument 2 shows button
            // 2 and string 1402.
            pictures["Item:" + Number(element.Argument)] = [new PanelPicture(RoleButtons, picture)];
            texts[$"Item@{Number(element.Area.Left)},{Number(element.Area.Top)}.name"] =
                LowerAscii(name);
        }
        return new PanelValues
        {
            Pictures = pictures,
            Texts = texts,
        };
    }

    /// <summary>The chapel's roster: a portrait and the name per member cell.</summary>
    private static PanelValues Patients(TownBuilding building, RitesScreen screen, RosterFile roster)
    {
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var texts = new Dictionary<string, string>();
        foreach (
            var element in building.Layout.Elements.Where(e => e.Command == 9)
        )
        {
            // Empty member cells are skipped, leaving no portrait or name there.
            var character = screen.Members[element.Argument];
            if (character is null)
            {
                continue;
            }
            // The portrait is read from the character's roster record, not from the member object.
            pictures["Patient:" + Number(element.Argument)] =
                [new PanelPicture("portrait", LevelLoader.PortraitOf(roster.RecordOf(character)))];
            texts[
                $"Patient@{Number(element.Area.Left)},{Number(element.Area.Top)}.name"
            ] = character.NameText;
        }
        return new PanelValues
        {
            Pictures = pictures,
            Texts = texts,
        };
    }

    /// <summary>One offer's picture and name: the offer's role, and the name of its
    /// ability, skill or trait.</summary>
    private static (int Picture, string Name) OfferPicture(TrainingOffer offer, StringTable strings) => (
        offer.Role,
        offer.Kind switch
        {
            1 => strings.Text(Abilities + offer.Value),
            2 => strings.Text(SkillNames + offer.Value),
            _ => strings.Text(TraitNames + offer.Value),
        }
    );

    /// <summary>The names as they read in the lists: capitals to small, ready for the
    /// editor font like every other label.</summary>
    private static string LowerAscii(string text) => string.Create(
        text.Length,
        text,
        (span, text) =>
        {
            for (var index = 0; index < text.Length; index++)
            {
                // Only A to Z move down by 32, so "Knight" becomes "knight". Other characters,
                // accented letters included, stay unchanged and the length is kept.
                span[index] = text[index] is >= 'A' and <= 'Z' ? (char)(text[index] + 32) : text[index];
            }
        }
    );

    /// <summary>The enchanter's list: the selected item's icon in every offer's cell, with
    /// the enchantment's name.</summary>
    private static PanelValues Enchantments(
        TownBuilding building,
        EnchantScreen screen,
        IReadOnlyList<ItemKind> kinds,
        StringTable strings
    )
    {
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var texts = new Dictionary<string, string>();
        // The icon is the item in the chosen slot of the building's steered member; every offer's
        // cell repeats that same icon.
        var id = building.Steered.Items[screen.Slot].Id;
        // Cells past the last offer get neither picture nor name.
        foreach (
            var element in building.Layout.Elements.Where(e =>
                e.Command == 7 && e.Argument < screen.Offers.Count
            )
        )
        {
            // An invalid item id still leaves the names written; only the icon is left out.
            if (id > 0 && id < kinds.Count)
            {
                pictures["Item:" + Number(element.Argument)] = [new PanelPicture("item", kinds[id].Icon)];
            }
            texts[
                $"Item@{Number(element.Area.Left)},{Number(element.Area.Top)}.name"
            ] = LowerAscii(strings.Text(EnchantmentNames + screen.Offers[element.Argument]));
        }
        return new PanelValues
        {
            Pictures = pictures,
            Texts = texts,
        };
    }

    /// <summary>The life state's icon on the sheet: none outside the known states.</summary>
    private static IReadOnlyList<PanelPicture> LifeIcon(int life) =>
        life <= 0 || life > LastLifeIcon ? [] : [new PanelPicture("static", life)];

    /// <summary>The member's sheet: its head and the page of the current book.</summary>
    private static PanelValues Sheet(
        PartyMember pc,
        PartyMember saved,
        int lifeState,
        IReadOnlyList<PanelPicture> status,
        MemberSheet sheet,
        IReadOnlyList<ItemKind> kinds,
        StringTable strings,
        IReadOnlyList<SpellFacts> spellRows
    )
    {
        var book = sheet.Current;
        var texts = new Dictionary<string, string>();
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        // The head is written for every book; the switch only adds the page.
        Header(pc, saved, lifeState, status, strings, texts, pictures);
        // A `PanelBook` other than statistics, or any other book type, shows only the head.
        switch (book)
        {
            case InventoryBook inventory:
                Inventory(kinds, pc, saved, inventory, strings, texts, pictures);
                ItemBoxValues.AddSheet(pc, inventory, kinds, strings, spellRows, texts, pictures);
                break;
            case PanelBook panel:
                if (panel.Book == SheetBook.Statistics)
                {
                    Statistics(pc, strings, texts);
                }
                break;
            case SpellBook spells:
                SpellPageValues.AddSheet(pc, spells, strings, texts, pictures);
                break;
            case SkillBook skills:
                Skills(pc, skills.Layout.Elements, strings, texts, pictures);
                break;
        }
        return new PanelValues
        {
            Texts = texts,
            Pictures = pictures,
        };
    }

    /// <summary>The creation screen: the member's sheet head, its chosen portrait, its
    /// abilities and the skill choice rows.</summary>
    public static PanelValues Creation(PartyCreation creation, StringTable strings)
    {
        var member = creation.Member;
        var texts = new Dictionary<string, string>();
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        // Before hit points exist, `NoPortrait` is passed as the life state, and `Header` writes
        // an empty hit point line for a zero maximum either way. The status list is empty.
        Header(member, member, member.MaxHitPoints > 0 ? member.Petrified : NoPortrait, [], strings, texts, pictures);

        if (member.PortraitChoice != NoPortrait)
        {
            // The chosen portrait, fed back from the record the creation writes.
            var bytes = new byte[10232];
            // The record is serialised into a fresh buffer and the portrait decoded from it. The
            // result replaces the `sheet.portrait` entry `Header` wrote from the member's portrait
            // field.
            MemberRecordBytes.Write(member, bytes);
            pictures["sheet.portrait"] = [new PanelPicture("portrait", LevelLoader.PortraitOf(bytes))];
        }
        // All eight abilities show at this stage, zeros included, unlike `Statistics`, which skips
        // zero abilities.
        if (creation.Stage == CreationStage.Abilities)
        {
            for (var index = 0; index < 8; index++)
            {
                texts["ability.name." + Number(index)] = strings.Text(Abilities + index);
                texts["ability." + Number(index)] = Number(member.Abilities[index]);
            }
        }
        CreationHelp.Add(creation, strings, texts, pictures);
        if (creation.Request is SkillChoice skillChoice)
        {
            // Command 5 elements are the skill choice rows, and each element's argument is the
            // skill id.
            foreach (
                var element in skillChoice.Layout.Elements.Where(e =>
                    e.Command == 5
                )
            )
            {
                var key = $"Skill@{Number(element.Area.Left)},{Number(element.Area.Top)}";
                texts[key] = strings.Text(SkillNames + element.Argument);
                pictures[key + ".box"] = [new PanelPicture("skillbox", 0)];
                // Every row gets its box; level and meter only appear once the skill has points.
                if (member.SkillPoints[element.Argument] > 0)
                {
                    texts[key + ".level"] = Number(member.SkillLevel((Skill)element.Argument));
                    texts[key + ".meter"] = Number(Meter(member, element.Argument));
                }
            }
        }
        return new PanelValues
        {
            Texts = texts,
            Pictures = pictures,
        };
    }

    /// <summary>The sheet's head: portrait, gold, the three lines, hit points and status.</summary>
    private static void Header(
        PartyMember member,
        PartyMember saved,
        int lifeState,
        IReadOnlyList<PanelPicture> status,
        StringTable strings,
        Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures
    )
    {
        if (member.PortraitChoice != NoPortrait)
        {
            pictures["sheet.portrait"] = [new PanelPicture("portrait", member.Portrait)];
        }
        // A gold value equal to the unset marker shows as an empty field.
        texts["sheet.gold"] = member.Gold != NoPortrait ? Number(member.Gold) : "";
        if (member.ClassCode != NoPortrait)
        {
            var role = strings.Text(Roles + member.ClassCode);
            // Level 0 or below uses the first-level form. Levels 1 to 9 read an ordinal string, so
            // level 3 reads string 1903. From level 10 the number is formatted into the high-level
            // line.
            texts["sheet.line1"] = member.Level switch
            {
                <= 0 => Format(strings.Text(FirstLevelLine), role),
                < 10 => Format(strings.Text(LevelLine), strings.Text(Ordinals + member.Level), role),
                _ => Format(strings.Text(HighLevelLine), member.Level, role),
            };
        }
        var line = "";
        // Race and sex come from the live member, while alignment and body figures come from the
        // saved record.
        if (member.Race != NoPortrait)
        {
            line += strings.Text(Races + member.Race) + " ";
        }
        if (member.Sex != NoPortrait)
        {
            line += strings.Text(Sexes + member.Sex) + " ";
        }
        if (saved.Alignment != NoPortrait)
        {
            // The alignment is cut into three bands of 33: 50 gives string 1601, 99 gives 3
            // clamped to 2, and a small negative such as -5 gives 0.
            line += "- " + strings.Text(Alignments + Math.Clamp(saved.Alignment / 33, 0, 2));
        }
        texts["sheet.line2"] = line;
        // The weight is in hundredths and split into whole and remainder, so 5412 fills 54 and 12.
        // The quote character goes to a `%c` and the size follows.
        line = saved.BodySize > 0
            ? Format(strings.Text(SizeLine), saved.BodyWeight / 100, saved.BodyWeight % 100, '"', saved.BodySize)
            : "";
        // The age is appended to the size text on the same line, or stands alone when no size is
        // set.
        if (saved.Age > 0)
        {
            line += Format(strings.Text(AgeLine), saved.Age);
        }
        texts["sheet.line3"] = line;
        // A zero maximum leaves the hit point line empty. An unset life state leaves the state
        // word blank.
        texts["sheet.hp"] = member.MaxHitPoints > 0
            ? Format(
                strings.Text(HitPointLine),
                member.HitPoints,
                member.MaxHitPoints,
                lifeState != NoPortrait ? State(member, lifeState, strings) : ""
            )
            : "";
        // The status is written even when empty, so it replaces any status picture from a layer
        // below.
        pictures["sheet.status"] = status;
        TagValues.AddTabs(strings, texts);
    }

    /// <summary>The save and load screen: the slots' pictures, and the chosen slot's picture
    /// and roster.</summary>
    internal static PanelValues SaveLoad(SaveLoadScreen screen)
    {
        var texts = new Dictionary<string, string>();
        var images = new Dictionary<string, TextureImage>();
        // Only slots with a non-empty screenshot get an image, keyed from 4 upward: slot 0 becomes
        // `save.slot.4`.
        for (var index = 0; index < screen.SlotHeaders.Length; index++)
        {
            if (screen.SlotHeaders[index] is { Picture: [_, ..] } header)
            {
                images["save.slot." + Number(4 + index)] = Picture(header);
            }
        }
        // The unsigned comparison rejects negative slot numbers as well as those past the end.
        if ((uint)screen.State.Slot < (uint)screen.SlotHeaders.Length &&
            screen.SlotHeaders[screen.State.Slot] is { } slot)
        {
            if (slot.Picture.Count > 0)
            {
                images["save.picture"] = Picture(slot);
            }
            // Each roster member fills a name and a state row under the same index.
            for (var index = 0; index < slot.Members.Count; index++)
            {
                texts["save.roster.name." + Number(index)] = slot.Members[index].Name;
                texts["save.roster.state." + Number(index)] = slot.Members[index].Row;
            }
        }
        return new PanelValues
        {
            Texts = texts,
            Images = images,
        };
    }

    /// <summary>A slot's screenshot as source texture, cached: it stays still for the screen.</summary>
    private static TextureImage Picture(SaveSlot slot) => SlotPictures.GetValue(
        slot,
        slot =>
        {
            // The buffer holds 136 by 111 pixels at four bytes each. Pixels beyond the stored
            // picture stay zero, and stored pixels beyond the buffer are ignored.
            var bytes = new byte[136 * 111 * 4];
            for (var index = 0; index < 136 * 111 && index < slot.Picture.Count; index++)
            {
                // Each 16-bit RGB 565 value is widened with full alpha into the four bytes at four
                // times its index.
                Rgb565.Write(slot.Picture[index], 255, bytes, 4 * index);
            }
            return new TextureImage(136, 111, bytes);
        }
    );

    private static string State(PartyMember member, int lifeState, StringTable strings)
    {
        // A nonzero life state names itself; fatigue and afflictions only matter for life state 0.
        if (lifeState != 0)
        {
            return strings.Text(States + lifeState);
        }
        var healthy = true;
        // Afflictions 0 to 13 are checked, except 7 and 8. The loop stops at the first nonzero
        // one.
        for (var affliction = 0; affliction < 14 && healthy; affliction++)
        {
            healthy &= affliction is 7 or 8 || member.StatusWords.Afflictions[affliction] == 0;
        }
        // Fatigue in tenths of its limit: 45 of 100 gives 4, which picks `Fatigues`. A zero limit
        // counts as 0, and the clamp keeps the value within 0 to 10.
        var tenths = member.FatigueLimit != 0 ? Math.Clamp(10 * member.Fatigue / member.FatigueLimit, 0, 10) : 0;
        // A rested member with any affliction shows no word here.
        return tenths switch
        {
            <= 1 => healthy ? strings.Text(States) : "",
            <= 4 => strings.Text(Fatigues),
            <= 6 => strings.Text(Fatigues + 1),
            <= 8 => strings.Text(Fatigues + 2),
            _ => strings.Text(Fatigues + 3),
        };
    }

    private static void Inventory(
        IReadOnlyList<ItemKind> kinds,
        PartyMember member,
        PartyMember saved,
        InventoryBook book,
        StringTable strings,
        Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures
    )
    {
        // Ids of 0 or past the kind table are skipped.
        for (var slot = 0; slot < member.Items.Length; slot++)
        {
            // Only the pack cells and the worn slots paint their pictures.
            if (
                member.Items[slot].Id > 0 &&
                (uint)member.Items[slot].Id < (uint)kinds.Count &&
                (slot < FirstPack || slot >= FirstWorn))
            {
                pictures[slot < FirstPack ? "PackCell:" + Number(slot) : "WornSlot:" + Number(slot - FirstWorn)] =
                    [new PanelPicture("item", kinds[member.Items[slot].Id].Icon)];
            }
        }
        // The held item wears the pointer.
        if (book.HeldSlot >= 0 && book.Held is { Id: > 0 } held && (uint)held.Id < (uint)kinds.Count)
        {
            // Setting the pointer text to "Item" makes the pointer carry the held item's icon.
            texts["pointer"] = "Item";
            pictures["pointer.item"] =
                [new PanelPicture("item", kinds[held.Id].Icon)];
        }
        // Both figures are divided by ten, so 1234 carried shows 123. A zero or negative live
        // capacity falls back to the saved record's.
        texts["sheet.weight"] =
            Format(strings.Text(WeightLine), member.Carried / 10, (member.Capacity > 0 ? member.Capacity : saved.Capacity) / 10);
    }

    /// <summary>The statistics column of sheet page 1: the attributes as they are, the
    /// ratings and the resistances.</summary>
    private static void Statistics(PartyMember member, StringTable strings, Dictionary<string, string> texts)
    {
        for (var index = 0; index < 8; index++)
        {
            // A zero ability writes neither its name nor its value, so that row stays blank.
            if (member.Abilities[index] == 0)
            {
                continue;
            }
            texts["ability.name." + Number(index)] = strings.Text(Abilities + index);
            texts["ability." + Number(index)] = Number(member.Abilities[index]);
        }
        // The row order has to match the order of the strings from `StatNames`, since the index
        // picks the name.
        var rows = new[] { "hit", "parry", "armour", "shield", "kills", "assists", "speed" };
        for (var index = 0; index < rows.Length; index++)
        {
            texts["stat.name." + rows[index]] = strings.Text(StatNames + index);
        }
        // The hit rating shows relative to 10: a rating of 12 reads "+2".
        texts["stat.hit"] = Signed(member.HitRating - 10);
        texts["stat.parry"] = Signed(member.ParryRating);
        texts["stat.shield"] = Signed(member.ShieldRating);
        // Armour is kept in hundredths: -250 reads "-2.50" and 5 reads "+0.05".
        texts["stat.armour"] = $"{(member.ArmorClassFine < 0 ? '-' : '+')}{Number(Math.Abs(member.ArmorClassFine) / 100)}.{Number(Math.Abs(member.ArmorClassFine) % 100).PadLeft(2, '0')}";
        // Speed counts hundreds below 3000 with truncation: a ramp time of 2500 reads "+5", and
        // 2950 or anything from 3000 up reads "+0".
        texts["stat.speed"] = Signed(Math.Max(0, (3000 - member.RampTime) / 100));
        texts["stat.kills"] = Number(member.FinalBlows);
        texts["stat.assists"] = Number(member.Assists);
        for (var row = 0; row < StatsResistances.Length; row++)
        {
            var kind = StatsResistances[row];
            // Kind 10 is the integer average of protections 10, 5, 8 and 7. Its name still comes
            // from string 9960.
            var value = kind == 10
                ? (
                    Protection(member, 10) +
                    Protection(member, 5) +
                    Protection(member, 8) +
                    Protection(member, 7)
                ) / 4
                : Protection(member, kind);
            texts["resist.name." + Number(row)] = strings.Text(ResistanceNames + kind);
            // Clamped to 100 and rounded to steps of five.
            texts["resist." + Number(row)] = Number(Math.Min(100, ((value + 2) / 5) * 5)) + "%";
        }
    }

    /// <summary>The protection strength in percents: the record's resistance plus the
    /// special attacks' own.</summary>
    private static int Protection(PartyMember member, int kind) =>
        member.Resistances[kind] + SpecialAttacks.MemberResist(member, kind);

    /// <summary>The member's trait and skill rows of a skill book: level numbers and the
    /// meter of the current step, as the book shows them.</summary>
    private static void Skills(
        PartyMember member,
        IEnumerable<ScreenElement> elements,
        StringTable strings,
        Dictionary<string, string> texts,
        Dictionary<string, IReadOnlyList<PanelPicture>> pictures
    )
    {
        foreach (var element in elements)
        {
            // Only Command 9 elements are book rows; all others are skipped.
            if (element.Command != 9)
            {
                continue;
            }
            var key = $"BookElement@{Number(element.Area.Left)},{Number(element.Area.Top)}";
            // Group 1 rows are traits and show only their name. Every other row is a skill with
            // level, meter and box, even at zero points.
            if (element.Group == 1)
            {
                texts[key] = strings.Text(TraitNames + element.Argument);
            }
            else
            {
                texts[key] = strings.Text(SkillNames + element.Argument);
                // The level shown is the skill's full level, while `Meter` measures progress from
                // the base level.
                var level = member.SkillLevel((Skill)element.Argument);
                texts[key + ".level"] = Number(level);
                texts[key + ".meter"] = Number(Meter(member, element.Argument));
                pictures[key + ".box"] = [new PanelPicture("skillbox", 0)];
            }
        }
    }

    /// <summary>The progress of the current step in percents: 100 points for the first
    /// step, each further step costing half again the one before.</summary>
    private static int Meter(PartyMember member, int skill)
    {
        // The cumulative cost of reaching a step, with each weight half again the last in
        // integers: 100, 150, 225, 337. So `Points(1)` is 100, `Points(2)` is 250 and `Points(3)`
        // is 475.
        static int Points(int at)
        {
            var sum = 0; var weight = 100;
            for (var step = 0; step < at; step++)
            {
                sum += weight; weight = 3 * weight / 2;
            }
            return sum;
        }
        var current = member.BaseSkillLevel(skill);
        var low = Points(current);
        var high = Points(current + 1);
        // Base level 1 with 175 points gives (175 - 100) * 100 / 150 = 50. A span that isn't
        // positive gives 0 instead of a division.
        return high <= low ? 0 : (member.SkillPoints[skill] - low) * 100 / (high - low);
    }

    /// <summary>
    /// Formatting with the invariant culture keeps digits free of local separators.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero shows as "+0".
    /// </summary>
    private static string Signed(int value) => (value < 0 ? "-" : "+") + Number(Math.Abs(value));

    /// <summary>The subset of <c>printf</c> the ordinaries use here (<c>%d</c>, <c>%s</c>, <c>%c</c>).</summary>
    internal static string Format(string format, params object[] values)
    {
        var text = new StringBuilder();
        var next = 0;
        for (var index = 0; index < format.Length; index++)
        {
            // A `%` as the last character is copied as it stands.
            if (format[index] != '%' || index + 1 >= format.Length)
            {
                text.Append(format[index]);
                continue;
            }
            // CRT order: flags, width and then the conversion.
            var end = index + 1;
            // Digits and minus signs after the `%` form the flags and width. The character after
            // them is the conversion.
            while (end < format.Length && (char.IsDigit(format[end]) || format[end] == '-'))
            {
                end++;
            }
            // A specifier that runs to the end of the format ends the output there.
            if (end >= format.Length)
            {
                break;
            }
            // `%%` writes one percent sign and uses no value.
            if (format[end] == '%')
            {
                text.Append('%');
            }
            else if (next < values.Length)
            {
                // The conversion letter isn't checked: `%d`, `%s` and `%c` all write the value's
                // invariant string, so a char writes itself.
                var specifier = format[(index + 1)..end];
                var argument = Convert.ToString(values[next++], CultureInfo.InvariantCulture) ?? "";
                // The width comes from the digits. "05" gives 5, "-8" gives 8, and an empty or
                // all-zero specifier gives 0.
                var width = specifier.TrimStart('0', '-').Length > 0
                    ? int.Parse(specifier.TrimStart('-'), CultureInfo.InvariantCulture)
                    : 0;
                // A leading zero pads left with zeros, so `%03d` with 7 gives "007". A leading
                // minus pads right with spaces; otherwise the value is padded left with spaces.
                text.Append(
                    specifier.StartsWith('0') ? argument.PadLeft(width, '0') :
                    specifier.StartsWith('-') ? argument.PadRight(width) :
                    argument.PadLeft(width)
                );
            }
            // Moving the index to the conversion character makes the loop resume after it.
            index = end;
        }
        return text.ToString();
    }

    /// <summary>Over a walk: the open sheet of a member, its hit points from the world's
    /// creature, with the level-up screen, the journal or the map page when open.</summary>
    private static PanelValues Sheet(WalkGame game, MemberSheet sheet)
    {
        var member = sheet.Current.Member;
        var record = game.World.Inventory.Members[member];
        // Without the member's world record or the loaded texts, nothing is drawn.
        if (record is null || game.Start.Texts is not { } texts)
        {
            return PanelValues.Empty;
        }
        // Hit points come from the member's creature in the world, not from its record.
        var creature = game.World.Creatures[member];
        var hitPoints = Format(
            texts.Strings.Text(HitPointLine),
            creature.HitPoints,
            creature.MaxHitPoints,
            State(record, record.Petrified, texts.Strings)
        );
        var values = new Dictionary<string, string> { ["sheet.hp"] = hitPoints };
        var replacements = new Dictionary<string, TextureImage>();
        // An open level-up screen replaces the page. It receives the hit point text, so that line
        // still shows.
        if (game.Sheet?.Rising is { } rise)
        {
            return Rising(rise, record, Saved(game, member) ?? record, WorldValues.Status(creature, record.Petrified), texts.Strings, values);
        }
        if (sheet.Current is JournalBook book)
        {
            // When the world record has no level, the opened save's record supplies the saved
            // fields.
            JournalValues.Add(book, record, Saved(game, member) ?? record, texts.Strings, values, replacements);
        }
        if (sheet.Current is MapBook map)
        {
            MapValues.Add(
                map,
                game.WalkStart.MapFile,
                game.World.Automap,
                game.WalkStart.MapPictures,
                game.World.Camera.Angles.Y,
                game.WalkStart.NoteFont,
                values,
                replacements,
                part =>
                {
                    if (game.World.Automap is not { Radar: true })
                    {
                        return new List<RadarDot>();
                    }
                    return MapRadar.Level(part, game.World.World, game.Start.FirstTerrainSlot, game.World.Creatures, game.Start.Props);
                }
            );
        }
        // The sheet values sit under the collected values, so the creature's hit points replace
        // the record's line from `Header`.
        return Merged(
            Sheet(record, Saved(game, member) ?? record, record.Petrified,
                WorldValues.Status(creature, record.Petrified), sheet, game.Start.ItemKinds,
                texts.Strings, game.Start.Spells),
            new PanelValues { Texts = values, Images = replacements });
    }

    /// <summary>The level-up screen's own numbers over the member's sheet: the rising
    /// record's page, its first line and the steered member's head.</summary>
    private static PanelValues Rising(
        LevelUpScreen rise,
        PartyMember pc,
        PartyMember saved,
        IReadOnlyList<PanelPicture> status,
        StringTable strings,
        Dictionary<string, string> texts
    )
    {
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var record = rise.Record;
        // The rising record's page.
        if (rise.Page == SheetBook.Skills)
        {
            Skills(record, LevelUpValues.Elements(rise), strings, texts, pictures);
        }
        else if (rise.Page == SheetBook.Spells && rise.Spell is not null)
        {
            CreationHelp.SpellLines(
                record,
                false,
                rise.Spell,
                strings,
                texts,
                pictures,
                LevelUpValues.Key
            );
        }
        else
        {
            Statistics(record, strings, texts);
        }
        LevelUpValues.Add(rise, strings, texts);
        var steered = new Dictionary<string, string>();
        var steeredPictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        // The steered member's head goes into separate dictionaries that form the bottom layer.
        Header(pc, saved, pc.Petrified, status, strings, steered, steeredPictures);
        var panel = new PanelValues { Texts = steered, Pictures = steeredPictures };
        var risingHeader = new Dictionary<string, string>();
        // The rising record's head is only wanted for its first line. Its portrait and status land
        // in the shared pictures and are removed below.
        Header(record, record, NoPortrait, [], strings, risingHeader, pictures);
        texts["sheet.line1"] = risingHeader["sheet.line1"];
        // The steered member's portrait and status show, not the rising record's.
        pictures.Remove("sheet.portrait");
        pictures.Remove("sheet.status");
        // The rising layer goes over the steered head, so its first line replaces the steered one.
        return Merged(panel, new PanelValues { Texts = texts, Pictures = pictures });
    }

    /// <summary>The portraits' hover lines: the "Select" line with each member's name.</summary>
    private static PanelValues PortraitLines(IReadOnlyList<string> names, StringTable strings)
    {
        var texts = new Dictionary<string, string>();
        for (var index = 0; index < names.Count; index++)
        {
            // Each member's portrait area gives the key, so the hover line follows the portrait's
            // position on screen.
            var area = ClassicInterface.Portrait(index);
            texts[$"Member@{Number(area.Left)},{Number(area.Top)}.hover"] =
                Format(strings.Text(SelectsMember), names[index]);
        }
        return new PanelValues { Texts = texts };
    }

    /// <summary>The walk counterpart of <see cref="ScreenValues.PortraitLines"/>: the names of
    /// the world's party slots.</summary>
    private static PanelValues WalkPortraitLines(WalkGame game)
    {
        if (game.Start.Texts is not { } texts)
        {
            return PanelValues.Empty;
        }
        // Each party slot is an index into the member names. A slot past the list, or a missing
        // name, gives an empty name.
        return PortraitLines([.. game.World.World.Party.Select(slot =>
            slot < texts.MemberNames.Count ? texts.MemberNames[slot] ?? "" : "")], texts.Strings);
    }

    /// <summary>A member's record: the world's own while the member has a level, else the one
    /// of the opened save, parsed once per save.</summary>
    private static PartyMember? Saved(WalkGame game, int member)
    {
        var own = game.World.Inventory.Members[member];
        // A world record with a level wins; a record at level 0 or below defers to the save.
        if (own is not null && own.Level > 0)
        {
            return own;
        }
        // A save entry only counts when it is for this member's slot and holds record bytes.
        if (game.StartSave is not { } save || save.Members.FirstOrDefault(m => m.Slot == member) is not { Record.Count: > 0 } entry)
        {
            return null;
        }
        // Each save gets its own dictionary on first use, and each member is parsed from the save
        // at most once.
        var parsed = SavedRecords.GetValue(save, _ => []);
        if (!parsed.TryGetValue(member, out var record))
        {
            record = MemberRecordBytes.Read([.. entry.Record]);
            parsed[member] = record;
        }
        return record;
    }

    /// <summary>The strip's panels: with a sheet open, the slot it shows is marked.</summary>
    public static IReadOnlyList<MemberPanel> Panels(WalkGame game)
    {
        // With no open sheet, the captured panels are returned as they stand.
        if (game.Sheet?.Sheet is not { Closed: false } sheet)
        {
            return game.LastOverlay.Members;
        }
        var panels = new List<MemberPanel>();
        // Each panel is copied with its column flag set only for the slot the sheet shows.
        panels.AddRange(game.LastOverlay.Members.Select(m => m with { Column = m.Slot == sheet.Current.Member }));
        IReadOnlyList<MemberPanel> result = panels;
        return result;
    }
}
