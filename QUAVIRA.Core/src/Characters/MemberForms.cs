using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Characters;

/// <summary>
/// The look a member's form gives: the model the member is drawn with, the portrait, and whether
/// the member wears a robe. The form is the shape held (<see cref="PartyMember.WisdomTest"/>):
/// 0 the member's own, 1 the beast, 2 the water shape.
/// </summary>
public static class MemberForms
{
    private const int BeastForm = 1, WaterForm = 2;

    /// <summary>The models from this number up are monsters'; below it are the people's.</summary>
    private const int FirstMonsterModel = 17;

    /// <summary>
    /// The beast's models by sex, and the water shape's. The game's own numbers are not in this
    /// code; these are the first monster models, the beast's two taken in the order of its two
    /// portraits (49 for the first sex, 50 for the other).
    /// </summary>
    private static ReadOnlySpan<short> BeastModels => [FirstMonsterModel, FirstMonsterModel + 1];
    private const short WaterModel = FirstMonsterModel + 2;

    // The portraits: the head item's, and the beast's by sex.
    private const short HeadItemPortrait = 55, BeastPortrait = 49, OtherSexBeastPortrait = 50;
    private const byte HeadItemBit = 0x02;

    // The body's armor slot.
    private const int DressSlot = 62;

    /// <summary>The model a member of this form, sex and own model is drawn with.</summary>
    public static int Model(short form, short gender, short model) => form switch
    {
        BeastForm => BeastModels[gender != 0 ? 1 : 0],
        WaterForm => WaterModel,
        _ => model,
    };

    /// <summary>The model the member is drawn with now.</summary>
    public static int Model(PartyMember m) => Model(m.WisdomTest, m.Sex, m.ModelPicture);

    /// <summary>The model the member's sheet shows: the form's, as in the world.</summary>
    public static int SheetModel(PartyMember m) => Model(m);

    /// <summary>
    /// The portrait: the head item's while it is worn, the beast's in the beast form, otherwise the
    /// one the member chose.
    /// </summary>
    public static short Portrait(PartyMember m) =>
        (m.HeadItemFlags & HeadItemBit) != 0 ? HeadItemPortrait
        : m.WisdomTest == BeastForm ? (m.Sex != 0 ? OtherSexBeastPortrait : BeastPortrait)
        : m.PortraitChoice;

    /// <summary>
    /// Whether a person's model wears the robe: the piece on the body is a robe, one that shuts
    /// out a piece in the robe slot (<see cref="ItemKind.Exclusive"/>, as
    /// <see cref="Items.Equipment.MayWear"/> reads it). A monster's model never does.
    /// </summary>
    public static bool InRobes(short model, short dress, IReadOnlyList<ItemKind> kinds) =>
        model is >= 0 and < FirstMonsterModel && dress > 0 && dress < kinds.Count
        && (kinds[dress].Flags & ItemKind.Exclusive) != 0;

    /// <summary>Whether the member, in the form held, wears the robe.</summary>
    public static bool InRobes(PartyMember m, IReadOnlyList<ItemKind> kinds) =>
        InRobes((short)Model(m), m.Items[DressSlot].Id, kinds);
}
