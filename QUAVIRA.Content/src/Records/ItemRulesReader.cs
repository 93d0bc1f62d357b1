using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Records;

public static class ItemRulesReader
{
    /// <summary>
    /// Reads the item display table with the rule half of the item records
    /// applied over it &#8212; everything an item does <i>except</i> its inventory
    /// picture: the spell it casts, its charges, its restrictions, and the
    /// technical description behind the examine screen.
    /// </summary>
    public static IReadOnlyList<ItemKind> Read(ReadOnlyMemory<byte> file)
    {
        // Fill overwrites these display entries in place, so the list returned is this same list
        // with the rule fields laid over it.
        var kinds = ItemKindReader.Read(file);
        var database = ItemDatabase.Parse(file);
        // Ids are 1-based. Entry 0 of kinds is returned as the display table left it, and kinds
        // needs at least Records.Count + 1 entries.
        for (var id = 1; id <= database.Records.Count; id++)
            Fill(kinds[id], database[id]);
        return kinds;
    }

    private static void Fill(ItemKind k, ItemRecord r)
    {
        var bytes = r.RecordBytes.Span;
        // CopyTo throws if Name or UnknownName is shorter than 22 bytes.
        bytes[..22].CopyTo(k.Name);
        bytes[22..44].CopyTo(k.UnknownName);

        k.Icon = r.Icon;
        k.Weight = r.Weight;
        k.InvokeKind = r.InvokeKind;
        k.InvokeParameter = r.InvokeParameter;
        k.InvokeConsumes = r.InvokeConsumes;
        k.Price = r.Price;
        k.TextId = r.ReadTextId;
        k.Spell = r.Spell;
        k.Charges = new Dice(r.Charges.Count, r.Charges.Sides, r.Charges.Bonus);
        k.Restrictions = (uint)r.Restrictions;
        k.Cursed = r.Cursed;
        k.CurseEffect = r.CurseEffect;
        k.CurseTicks = r.CurseTicks;

        k.Guard = r.DamageExtra[1];

        for (var i = 0; i < 16; i++) k.Resistances[i] = r.Resistances[i];

        k.Penalty = r.Penalty;
        k.ArmorClass = r.ArmorClass;
        k.Regeneration = r.Regeneration;
        k.Costume = r.Costume;
        k.Model = r.Model;
    }
}
