namespace QUAVIRA.Content.Records;

/// <summary>
/// One 4-byte equipment slot, stored as a kind byte, a chance byte, then a short item id.
/// </summary>
public readonly record struct MonsterEquipment(byte Kind, byte ChancePercent, short ItemId);
