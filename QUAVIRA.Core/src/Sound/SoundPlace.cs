namespace QUAVIRA.Core.Sound;

/// <summary>
/// Numbers twelve sound placements in a byte from None at 0 to Entity at 11.
/// </summary>
public enum SoundPlace : byte
{
    None = 0,
    Creature = 1,
    Effect = 2,
    Missile = 3,
    Point = 4,
    FlatPoint = 5,
    Bell = 6,
    CreatureSpeech = 7,
    Speech = 8,
    Ambient = 9,
    Prop = 10,
    Entity = 11,
}
