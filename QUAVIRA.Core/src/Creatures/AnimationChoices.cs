using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

public static class AnimationChoices
{
    // ── the walk and run movements the 3D presentation follows ────────
    public const int Walk = 6;
    /// <summary>
    /// Returned unchecked when the animation flag is off, so the caller gets these numbers even
    /// when the model lacks them.
    /// </summary>
    public const int Run = 11;

    // ── standing still ────────────────────────────────────────────────
    // 33 — flying and landing both rest here; riding uses 135; 47 the
    // old-style landing ready; 181 lying dead; 195 in water.
    private const int MountedReady = 135;
    private const int DeadReady = 181, SwimReady = 195, FlyReady = 33;

    /// <summary>
    /// The ready movement while standing still. Nothing while the
    /// animation flag is off; the mounted, dead, swimming and flying
    /// postures have each their own — and where the model has none, the
    /// asked one if it is loaded. Takes the creature's record and its
    /// model's movements.
    /// </summary>
    public static int Ready(Creature c, ModelAnimations model, int asked)
    {
        // With the flag off, standing gets 0, while walking and running get the plain Walk and
        // Run.
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0) return 0;
        // Posture order: mounted needs both hover flags and its sequence loaded, else checking
        // goes on. Dead, then head under, end the search when their sequence is missing, so a dead
        // swimmer never gets the swim stance. A null from Variant means the asked sequence, or 0
        // when that is unloaded.
        return Variant(c, model, MountedReady, DeadReady, SwimReady, FlyReady) is { } v
            ? v : Loaded(model, asked);
    }

    // ── walking: the table's, or a posture's ──────────────────────────
    // 31 — flying and mounted both move with 31.
    private const int MountedMove = 31, DeadWalk = 193, DeadRun = 194;
    private const int SwimWalk = 196, SwimRun = 197, FlyMove = 31;

    /// <summary>The walking movement; with the animation flag off, the plain walk.</summary>
    public static int WalkSequence(Creature c, ModelAnimations model, int asked)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0) return Walk;
        return Variant(c, model, MountedMove, DeadWalk, SwimWalk, FlyMove) is { } v
            ? v : Loaded(model, asked);
    }

    /// <summary>The running movement; with the animation flag off, the plain run.</summary>
    public static int RunSequence(Creature c, ModelAnimations model, int asked)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0) return Run;
        return Variant(c, model, MountedMove, DeadRun, SwimRun, FlyMove) is { } v
            ? v : Loaded(model, asked);
    }

    // 30/130 — taking off, full grown or hover; 32/131 landing; 159 the
    // alternative; 47 the last fallback.
    private const int TakeOff = 30, MountTakeOff = 130;
    private const int Landing = 32, MountLanding = 131, LateLanding = 159;
    private const int LandingReady = 47;

    /// <summary>
    /// The sequence that is playing while a creature takes off; the walk
    /// when the right one isn't there.
    /// </summary>
    public static int TakeOffSequence(Creature c, ModelAnimations model)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0) return 0;
        // Only the AI hover flag picks 130 here; the movement hover flag is not consulted.
        var seq = (c.AiFlags & CreatureFlags.Mount) != 0 ? MountTakeOff : TakeOff;
        // The fallback goes through WalkSequence, so a flying or dead creature still gets its
        // posture's walk.
        return Has(model, seq) ? seq : WalkSequence(c, model, Walk);
    }

    /// <summary>
    /// The sequence while one is landing — and the alternatives when the
    /// model has none.
    /// </summary>
    public static int LandingSequence(Creature c, ModelAnimations model)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0) return 0;
        var seq = (c.AiFlags & CreatureFlags.Mount) != 0 ? MountLanding : Landing;
        if (Has(model, seq)) return seq;
        if (Has(model, LateLanding)) return LateLanding;
        // The last resort goes through Ready, so posture stances come before 47, and 0 when none
        // of them is loaded.
        return Ready(c, model, LandingReady);
    }

    // ── the postures the variants are chosen by ───────────────────────
    private static int? Variant(
        Creature c, ModelAnimations model,
        int mounted, int dead, int swimming, int flying) =>
        (c.AiFlags & CreatureFlags.Mount) != 0
            && (c.Flags & MoveFlags.Hover) != 0
            && Has(model, mounted) ? mounted
        : (c.AiFlags & CreatureFlags.Rider) != 0 ? Has(model, dead) ? dead : null
        : (c.Flags & MoveFlags.HeadUnder) != 0 ? Has(model, swimming) ? swimming : null
        : (c.Flags & MoveFlags.Hover) != 0 && Has(model, flying) ? flying
        : null;

    private static int Loaded(ModelAnimations model, int asked) =>
        Has(model, asked) ? asked : 0;

    /// <summary>
    /// A null model counts as having nothing loaded, so every choice falls to 0 unless the
    /// animation flag is off.
    /// </summary>
    private static bool Has(ModelAnimations model, int seq) =>
        model?.IsLoaded(seq) == true;

    /// <summary>
    /// The movements that are ready stances.
    /// </summary>
    public static bool IsReadyStance(int sequence) => sequence is
        0 or 2 or FlyReady or LandingReady
        or MountedReady or DeadReady or SwimReady;
}
