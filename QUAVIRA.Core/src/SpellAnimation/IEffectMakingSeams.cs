/*
 * Declares what effect creation needs from its host: bodies and models by EffectModelKind with
 * their first and last frames, emitters, facing and see-through. It also covers burn hoop restart,
 * bubbles and plasma, chain lightning, starting other effects, bursts, rings and trail marks.
 * Finally, it reports whether the local player is here and tells others about a start.
 */
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

public interface IEffectMakingSeams
{
    WorldObject CreateBody(EffectModelKind model);
    int ModelFirstFrame(EffectModelKind model);
    int ModelLastFrame(EffectModelKind model);
    int Emit(EmitterStart start, Vec3 at);
    EffectModel CreateModel(EffectModelKind model, int item, float size);
    /// <summary>
    /// upright is optional and false when omitted.
    /// </summary>
    void Face(WorldObject body, EffectModel model, Vec3 from, Vec3 to, bool upright = false);
    void SeeThrough(WorldObject body, int level);
    void RestartBurnHoop();
    int CreateBubbles(Vec3 at);
    int CreatePlasma(PlasmaKind kind, float rise, int spread, int timeMs);
    void ChainLightning(Vec3 from, Vec3 to, int owner, int target, int spell, short flags);
    /// <summary>
    /// StartOther returns an int and takes an attach argument that TellOthers lacks; their other
    /// parameters match in order.
    /// </summary>
    int StartOther(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner, int target, int spell, short flags, int attach);
    void Burst(int kind, Vec3 at);
    void ClearTrailMark(int slot);
    bool LocalPlayerHere();
    void TellOthers(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner, int target, int spell, short flags);
    void Ring(int kind, Vec3 at, float radius, float speed);
}
