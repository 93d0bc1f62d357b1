namespace QUAVIRA.Core.Collision;

/// <summary>
/// The old spell numbers a storm record's kind carries where its pieces take the "Father Thabet"
/// frame sets.
/// </summary>
public enum EffectType
{
    FatherThabetFlame = 0x44,
    FatherThabetCloud = 0x45,
    FatherThabetLight = 0x60,
}
