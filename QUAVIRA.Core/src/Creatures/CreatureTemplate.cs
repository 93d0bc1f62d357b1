/*
 * Immutable record of one creature kind's fixed stats, combat values, flags, treasure entries and
 * model sizing.
 */
using System.Collections.Generic;

namespace QUAVIRA.Core.Creatures;

public sealed record CreatureTemplate(
    short TypeId,
    short CreatureClass,
    short NpcId,
    int Speed,
    IReadOnlyList<short> Scores,
    IReadOnlyList<short> Resistances,
    QUAVIRA.Core.Fight.Dice HitDice,
    short Accuracy,
    short Defense,
    short ArmorClass,
    int Experience,
    int ActionTime,
    byte MovementFlags,
    byte SpecialFlags,
    IReadOnlyList<short> Mana,
    IReadOnlyList<TemplateRoll> Rolls,
    IReadOnlyList<QUAVIRA.Core.Items.TreasureEntry> Kinds,
    IReadOnlyList<QUAVIRA.Core.Items.TreasureEntry> Sizes,
    float ModelHeight,
    float ModelLift)
{
    /// <summary>
    /// This property is not a constructor parameter, so it is set only through an object
    /// initializer or a with-expression; if left unset it holds CreatureLook's default value.
    /// </summary>
    public CreatureLook Look { get; init; }
}
