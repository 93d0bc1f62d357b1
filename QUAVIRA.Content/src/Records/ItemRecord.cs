using System;
using System.Collections.Generic;

namespace QUAVIRA.Content.Records;

/// <summary>Parsed global item record.</summary>
public sealed record ItemRecord
{
    /// <summary>Zero-based item record identifier.</summary>
    public required int Id { get; init; }

    /// <summary>Raw global item record bytes.</summary>
    public required ReadOnlyMemory<byte> RecordBytes { get; init; }

    /// <summary>Known item name.</summary>
    public required string Name { get; init; }

    /// <summary>Unidentified item name.</summary>
    public required string UnidentifiedName { get; init; }

    /// <summary>Broad item type.</summary>
    public required ItemType Type { get; init; }

    /// <summary>Item subtype.</summary>
    public required short Subtype { get; init; }

    /// <summary>Icon selector.</summary>
    public required short Icon { get; init; }

    /// <summary>Raw item weight value.</summary>
    public required short Weight { get; init; }

    /// <summary>Raw invoke kind.</summary>
    public required byte InvokeKind { get; init; }

    /// <summary>Raw invoke parameter.</summary>
    public required byte InvokeParameter { get; init; }

    /// <summary>Raw consumes value.</summary>
    public required short InvokeConsumes { get; init; }

    /// <summary>Raw use mode value.</summary>
    public required byte UseMode { get; init; }

    /// <summary>Durability dice.</summary>
    public required DiceRoll Durability { get; init; }

    /// <summary>Raw price value.</summary>
    public required int Price { get; init; }

    /// <summary>Spell selector.</summary>
    public required short Spell { get; init; }

    /// <summary>Charges dice.</summary>
    public required DiceRoll Charges { get; init; }

    /// <summary>Raw text identifier for read invocation.</summary>
    public required int ReadTextId { get; init; }

    /// <summary>Usage restriction bits.</summary>
    public required ItemRestrictions Restrictions { get; init; }

    /// <summary>Raw cursed byte.</summary>
    public required byte Cursed { get; init; }

    /// <summary>Raw curse effect byte.</summary>
    public required byte CurseEffect { get; init; }

    /// <summary>Raw curse tick value.</summary>
    public required short CurseTicks { get; init; }

    /// <summary>Raw reserved value.</summary>
    public required ushort Reserved96 { get; init; }

    /// <summary>Item flags.</summary>
    public required ItemFlags Flags { get; init; }

    /// <summary>Maximum range value.</summary>
    public required int Range { get; init; }

    /// <summary>Minimum range value.</summary>
    public required int MinimumRange { get; init; }

    /// <summary>Raw reserved value.</summary>
    public required int ReservedA4 { get; init; }

    /// <summary>Required minimum strength.</summary>
    public required short MinimumStrength { get; init; }

    /// <summary>Ammo type identifier.</summary>
    public required short AmmoType { get; init; }

    /// <summary>Raw attack flags byte.</summary>
    public required byte AttackFlags { get; init; }

    /// <summary>Second raw attack flags byte.</summary>
    public required byte AttackFlags2 { get; init; }

    /// <summary>Base damage dice.</summary>
    public required DiceRoll Damage { get; init; }

    /// <summary>Extra damage values.</summary>
    public required IReadOnlyList<short> DamageExtra { get; init; }

    /// <summary>Special attacks.</summary>
    public required IReadOnlyList<SpecialAttack> SpecialAttacks { get; init; }

    /// <summary>Raw resistance bytes.</summary>
    public required IReadOnlyList<byte> Resistances { get; init; }

    /// <summary>Current enchantment value.</summary>
    public required short Enchantment { get; init; }

    /// <summary>Hit bonus field.</summary>
    public required short HitBonus { get; init; }

    /// <summary>Penalty field.</summary>
    public required short Penalty { get; init; }

    /// <summary>Armor class bonus or protection value.</summary>
    public required short ArmorClass { get; init; }

    /// <summary>Regeneration field.</summary>
    public required short Regeneration { get; init; }

    /// <summary>Raw reserved value.</summary>
    public required short Reserved10E { get; init; }

    /// <summary>Toughness field.</summary>
    public required short Toughness { get; init; }

    /// <summary>Costume field.</summary>
    public required short Costume { get; init; }

    /// <summary>Model selector.</summary>
    public required short Model { get; init; }

    /// <summary>Skill field.</summary>
    public required short Skill { get; init; }

    /// <summary>Allowed enchantment mask.</summary>
    public required EnchantmentMask AllowedEnchantments { get; init; }
}
