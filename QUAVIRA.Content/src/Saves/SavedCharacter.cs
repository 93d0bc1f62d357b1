namespace QUAVIRA.Content.Saves;

/// <summary>A character's record as the save writes it.</summary>
public sealed record SavedCharacter(
    int Player,
    string Name,
    short Gender,
    short Race,
    short ClassCode,
    IReadOnlyList<short> Abilities,
    short HitPoints,
    short BodySize,
    short ModelKind,
    IReadOnlyList<short> SkillPoints,
    IReadOnlyList<uint> TraitWords,
    short LifeState,
    int WalkSpeed,
    byte PartyGroup,
    byte PartyFollow,
    ushort PolymorphForm);
