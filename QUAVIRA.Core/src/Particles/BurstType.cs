/*
 * Fixed settings for one burst kind; each pair is a centre and half-spread for random draws, and
 * Child is a one-based type index.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

public sealed record BurstType(
    BurstTypeFlags Flags,
    (float, float) Yaw,
    (float, float) Pitch,
    (float, float) Speed,
    (int, int) LifeMs,
    (int, int) Size,
    (float, float) Rate,
    Vec3 Gravity,
    int Child,
    int MaxCount,
    int DurationMs,
    int FirstStepMs,
    int Picture,
    int Glow = -1,
    int GlowSize = 0);
