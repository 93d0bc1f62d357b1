/*
 * Declares pool-level queries: level areas, a random number, an air hit that can change the end
 * point by ref, and a water tile test with an out surface.
 */
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

public interface IEffectPoolSeams
{
    ILevelAreas Areas { get; }
    int CrtRandom();
    void AirHit(Vec3 from, ref Vec3 to);
    bool WaterTile(Vec3 at, out float surface);
}
