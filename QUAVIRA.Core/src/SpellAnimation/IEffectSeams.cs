/*
 * Declares what a running effect asks of its host: hits against the level, water and models, and
 * spell landing and accumulation. It also covers splashes and light, emitters and model frames,
 * collapses, texture animation, ground and area queries, and terrain settling. Attachment points,
 * starting further effects and freeing bodies and models complete it. The hit tests take the end
 * point by ref, so they can change the caller's end point.
 */
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

public interface IEffectSeams
{
    int LevelHit(Vec3 from, ref Vec3 to);
    /// <summary>
    /// LevelHitWithNormal adds an out normal to LevelHit's signature.
    /// </summary>
    int LevelHitWithNormal(Vec3 from, ref Vec3 to, out Vec3 normal);
    int WaterHit(Vec3 from, ref Vec3 to);
    bool IsLiquid(Vec3 at);
    /// <summary>
    /// ModelHit returns an int and also hands out hit, so the caller gets both results.
    /// </summary>
    int ModelHit(WorldObject body, Vec3 from, ref Vec3 to, int owner, int target, int flags, out bool hit);
    void LandSpell(int spell, int owner, int target, Vec3 at);
    void AccumulateSpell(int spell, int owner, int target, Vec3 center, float reach, float strength);
    void Splash(Vec3 at);
    void Light(Effect effect, Vec3 at);
    int FrameCount(int item);
    /// <summary>
    /// direction is optional and default(Vec3) when omitted.
    /// </summary>
    int Emit(EmitterStart start, Vec3 at, Vec3 direction = default);
    /// <summary>
    /// first and second are optional and take default(Vec3) when they are omitted.
    /// </summary>
    void UpdateEmitter(int handle, int what, Vec3 first = default, Vec3 second = default);
    (int, int) ModelFrames(EffectModelKind model, bool second = false);
    void SetModel(WorldObject body, EffectModelKind model);
    int StartCollapse(WorldObject body);
    int BlinkLength();
    void AnimateTextures(WorldObject body);
    void Burst(int kind, Vec3 at);
    /// <summary>
    /// Ground and Areas expose the same IGround and ILevelAreas queries declared elsewhere in this
    /// program.
    /// </summary>
    IGround Ground { get; }
    int StartEffect(int kind, Vec3 from, Vec3 to, int owner, int target, int spell, short flags);
    void AnimateElsewhere(Effect effect);
    void SeeThrough(WorldObject body, int level);
    Vec3 Settle(Vec3 from, Vec3 to);
    ILevelAreas Areas { get; }
    int LevelHitSliding(Vec3 from, ref Vec3 to);
    Vec3 TerrainBase(Vec3 at, bool force);
    bool TreeWall(Vec3 at);
    void Light(Vec3 at);
    void AnimateStormModels();
    bool HasAttach(int creature, int part);
    /// <summary>
    /// AttachPoint writes through at by ref; HasAttach takes the same creature and part and can be
    /// asked first.
    /// </summary>
    void AttachPoint(int creature, int part, ref Vec3 at);
    /// <summary>
    /// FreeBody and FreeModel take the same WorldObject and EffectModel types that
    /// IEffectMakingSeams creates.
    /// </summary>
    void FreeBody(WorldObject body);
    void FreeModel(EffectModel model);
}
