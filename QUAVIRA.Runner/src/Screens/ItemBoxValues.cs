/*
 * Writes item-card texts and icons into the panel dictionaries, keyed by element names, for shop
 * panels and the character sheet. Add visits each item row of a shop layout and builds a card from
 * either the kind or an owned slot, then adds a price line for the shop mode. AddSheet writes the
 * hover lines first, then either an active page or the chosen slot's card. A notice, taught spell
 * or division can then override parts of that card. Both paths end in Box, which fixes the key
 * suffixes the panels read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>The item card and its texts, laid into the sheet and shop panels.</summary>
internal static class ItemBoxValues
{
    public const string SheetBox = "itembox", PageSuffix = ".page", NoticeSuffix = ".notice";
    const string SheetWeight = "sheet.weight", InfoBar = "infobar";
    /// <summary>
    /// PlainNotice and FailedNotice are added to Restricted, picking rows 2789 and 2790.
    /// </summary>
    const int Restricted = 2700, Price = 2809, Offer = 2810, IdentifyCost = 2814, RepairCost = 2815,
        PlainNotice = 89, FailedNotice = 90;

    /// <summary>The item card of each list item of a shop panel, priced per mode.</summary>
    public static void Add(TownBuilding b, IItemScreen list, ShopMode mode, ShopTrade trade, int[] slots, StringTable s,
        IReadOnlyList<SpellFacts> spells, Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        var m = b.Steered;
        var lines = new ItemBoxLines(s, spells);
        // Elements with command 7 are item rows; each Argument indexes both list.Items.Ids and
        // slots.
        var rows = b.Layout.Elements.Where(e => e.Command is 7);

        foreach (var area in rows)
        {
            short id = list.Items.Ids[area.Argument];
            // Ids outside trade.Kinds write nothing for that row.
            if (id <= 0 || id >= trade.Kinds.Count) continue;
            // The key comes from the element's position, e.g. Item@12,40.box.
            string slot = $"Item@{N(area.Area.Left)},{N(area.Area.Top)}.box";
            bool usable = trade.Equipment.MayUse(m, id);
            // Buy mode always shows the kind; other modes show the slot's stack, and a negative
            // slot falls back to the kind.
            int owned = mode is ShopMode.Buy ? -1 : slots[area.Argument];
            if (owned < 0)
            {
                var k = trade.Kinds[id];
                Box(slot, k, ItemNames.Text(ShownName.Kind, k, null), usable ? "" : s.Text(Restricted), lines.OfKind(k), texts, pictures);
            }
            else Owned(slot, m, owned, trade.Kinds, usable, lines, texts, pictures);

            // the price per the mode's own pricing
            var (row, price) = mode switch
            {
                ShopMode.Buy => (Price, trade.Prices.Price(m, id, owned, PriceFor.Buy)),
                ShopMode.Sell => (Offer, trade.Prices.Price(m, id, owned, PriceFor.Sale)),
                ShopMode.Repair => (RepairCost, trade.Prices.Price(m, id, owned, PriceFor.Repair)),
                ShopMode.Identify => (IdentifyCost, trade.Prices.Price(m, id, owned, PriceFor.Identify)),
                _ => (0, 0),
            };
            // Modes not listed get row 0 and an empty price.
            texts[slot + ".price"] = row is 0 ? "" : CFormat.Sprintf(s.Text(row), price);
        }
    }

    /// <summary>The sheet's item area: the hover lines, the chosen slot's box, its notices and a stack's division.</summary>
    public static void AddSheet(PartyMember m, InventoryBook book, IReadOnlyList<ItemKind> kinds, StringTable s, IReadOnlyList<SpellFacts> spells,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        // Runs first so the hover lines are written before the early return below.
        InventoryLines(kinds, m, book, s, texts);

        // an active page replaces the box
        if (book.Box is { Page: { Queued: true, Active: true } page } box)
        {
            // Page lines end with a trailing newline, and the weight text is cleared while the
            // page shows.
            texts[SheetBox + PageSuffix] = string.Join('\n', page.Lines) + "\n";
            texts[SheetWeight] = "";
            int shown = box.Slot;
            if (m.Items[shown].Id > 0 && m.Items[shown].Id < kinds.Count)
                texts[InfoBar] = ItemLine(m.Items[shown], kinds[m.Items[shown].Id], box.Usable, s);
            return;
        }
        // The card is drawn only when the chosen slot holds a known kind.
        if (book.Box is { } b && m.Items[b.Slot].Id > 0 && m.Items[b.Slot].Id < kinds.Count)
        {
            Owned(SheetBox, m, b.Slot, kinds, b.Usable, new ItemBoxLines(s, spells), texts, pictures);

            if (b.Notice is { } notice)
            {
                texts["itembox.restricted"] = "";
                texts["itembox.lines"] = "";
                // A notice clears the restricted and lines texts Owned just wrote and shows row
                // 2789 for Plain, else 2790.
                texts[SheetBox + NoticeSuffix] = s.Text(Restricted + (notice is ItemNotice.Plain ? PlainNotice : FailedNotice));
            }

            // a taught spell shows its line and the confirmation instead of the box
            if (b.Taught is (var spellLine, var confirm))
            {
                texts["itembox.restricted"] = "";
                texts["itembox.lines"] = "";
                texts[SheetBox + NoticeSuffix] = spellLine + "\n" + confirm;
            }

            if (b.Division is { } division)
            {
                texts["division.title"] = s.Text(2811);
                texts["division.left"] = N(division.Left);
                texts["division.right"] = N(division.Right);
                // Reads the name Owned wrote under the SheetBox key, so it must follow that call.
                texts[InfoBar] = CFormat.Sprintf(s.Text(5063), texts["itembox.name"]);
            }
        }
    }

    /// <summary>The info bar's line of an item: its name, the cursed warning, the restricted notice and a stack's count.</summary>
    public static string ItemLine(InventoryItem item, ItemKind k, bool usable, StringTable s)
    {
        // Names are Latin-1 bytes; flag bit 2 adds row 2701, and kinds with flag 16 append the
        // count from row 2705.
        string line = Encoding.Latin1.GetString(ItemNames.Text(ItemNames.OfInstance(item, true), k, item));
        line += (item.Flags & 2) is not 0 ? " " + s.Text(2701) : "";
        line += usable ? "" : " " + s.Text(Restricted);
        return (k.Flags & 16) is 0 ? line : line + " - " + CFormat.Sprintf(s.Text(2705), item.Charges);
    }

    /// <summary>The sheet page's hover lines: each held slot's name for the info bar.</summary>
    public static void InventoryLines(IReadOnlyList<ItemKind> kinds, PartyMember m, InventoryBook book, StringTable s, Dictionary<string, string> texts)
    {
        // the held item names itself
        if (book.HeldSlot >= 0)
        {
            if (book.Held is { } held && held.Id > 0 && held.Id < kinds.Count)
                texts[InfoBar] = ItemLine(held, kinds[held.Id], book.MayUse(held.Id), s);
            return;
        }

        foreach (var area in book.Layout.Elements)
        {
            // A negative slot means the element is not an item slot.
            int slot = book.ItemSlot((SheetCommand)area.Command, area.Argument);
            if (slot >= 0 && m.Items[slot] is { Id: > 0 } item && item.Id < kinds.Count)
                texts[$"{(SheetCommand)area.Command}@{N(area.Area.Left)},{N(area.Area.Top)}.hover"] = ItemLine(item, kinds[item.Id], book.MayUse(item.Id), s);
        }
    }

    /// <summary>A stack of the party's in a box: its name and lines, with its notice.</summary>
    static void Owned(string key, PartyMember m, int slot, IReadOnlyList<ItemKind> kinds, bool usable, ItemBoxLines lines,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        // Callers have already checked that the item id is within kinds.
        var item = m.Items[slot];
        var k = kinds[item.Id];
        var (notice, rows) = lines.OfOwned(item, k, usable);
        Box(key, k, ItemNames.Text(ItemNames.OfSlot(m, slot), k, item), notice, rows, texts, pictures);
    }

    static void Box(string key, ItemKind k, ReadOnlySpan<byte> name, string warning, IReadOnlyList<string> lines,
        Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        texts[key + ".name"] = Encoding.Latin1.GetString(name);
        pictures[key + ".icon"] = [new PanelPicture("item", k.Icon)];
        texts[key + ".restricted"] = warning;
        // Empty lines are dropped, and the remaining lines are joined with '~'.
        texts[key + ".lines"] = string.Join('~', lines.Where(l => l.Length > 0));
    }

    /// <summary>
    /// Invariant culture keeps keys and numbers the same in every locale.
    /// </summary>
    static string N(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
