namespace QUAVIRA.Core.Composition;

/// <summary>MESS_EFFECT (effectserver.cpp): an effect just started — the args mirror EventInterfaces::StartEffect
/// one-for-one, but where the multi-threaded program blocked until the player acknowledged (Send2Cease with
/// an EventAcknowledgementInterface — "don't blow projectiles up instantly"), the acknowledgement left the
/// single-player build basically as soon as the effect record existed. Single-player has nobody to acknowledge,
/// so the surface is the effect announcement itself, fire and forget.</summary>
// ---- the callbacks (intfuncp.h / Interface.proto) ---------------------------
// The option 2 shape: where the old program blocked until the player replied, the single-player
// build fires the callback and carries on. The ordering guarantee the port has to keep is exactly
// the shape the protocol cared about: attach blocks first, then the effect, then the happenings,
// then the sounds those happenings asked for.

public delegate void EffectTold(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner, int target,
   int spell, short flags, int attach);   // effect.h EffectBlock::EffectFlags; mess.h 0x7ffe
