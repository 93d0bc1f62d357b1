using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Items;

/// <summary>The chest-open sound: a terrain object's prop sound is played at its slot, lifted by the model's height, within the detection ring.</summary>
public sealed class ChestOpenSound(
    ObjectWorld world,
    Func<int, short> propSound,
    IChestSoundSeams seams)
{
    /// <summary>The prop sound's detection ring.</summary>
    private const float HeardTo = 96f * 256f;

    /// <summary>Play the open sound of the object in <paramref name="slot"/>. A slot with no terrain object is a quiet no-op.</summary>
    public void Open(int slot)
    {
        // A missing slot and a null entry are treated alike.
        if (!world.TerrainObjects.TryGetValue(slot, out WorldObject? box) || box is null)
        {
            return;
        }

        // The third component carries the detection ring, 96 × 256 = 24576.
        seams.PropSound(propSound(slot), slot, new Vec3(0, box.ModelLift, HeardTo));
    }
}
