namespace QUAVIRA.Core.Items;

/// <summary>
/// The sound a chest plays.
/// </summary>
public interface IChestSoundSeams
{
    /// <summary>
    /// The sound is placed by the prop's map slot plus an offset vector.
    /// </summary>
    void PropSound(int sound, int slot, Vec3 offset);
}
