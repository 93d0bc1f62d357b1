using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// Picks the animation sequence for a creature's action: a held creature keeps still, a
/// raised flier takes the first loaded mounted sequence, a rider takes its ridden one,
/// and any other creature keeps the action it asked for.
/// </summary>
public static class ActionChoices
{
    private const int MountedReady = 135;
    private const int HeldStillDeath = 25;
    private const int HeldStillFall = 26;
    private const int RiderReady = 181;

    /// <summary>
    /// Each mounted list ends in the ready pose as its last loaded choice.
    /// </summary>
    private static ReadOnlySpan<int> MountedSwing => [145, 146, MountedReady];
    private static ReadOnlySpan<int> MountedBow => [146, MountedReady];
    private static ReadOnlySpan<int> MountedWound => [140, MountedReady];
    private static ReadOnlySpan<int> MountedBlock => [136, MountedReady];
    private static ReadOnlySpan<int> MountedUse => [180, MountedReady];
    private static ReadOnlySpan<int> MountedThrow => [180, 146, MountedReady];
    private static ReadOnlySpan<int> MountedDeath => [142, MountedReady];
    private static ReadOnlySpan<int> RiderThrows => [183, 182];
    private static ReadOnlySpan<int> ThrowFallbacks => [51, 50];

    /// <summary>Mounted attacks switch to the readied swing sequences, the rider's swing otherwise.</summary>
    public static int Swing(Creature c, ModelAnimations? model, int asked) =>
        Choose(c, model, asked, 182, MountedSwing);

    /// <summary>Mounted attacks switch to the readied bow sequences, the rider's bow otherwise.</summary>
    public static int Bow(Creature c, ModelAnimations? model, int asked) =>
        Choose(c, model, asked, 184, MountedBow);

    /// <summary>Mounted attacks switch to the readied defend sequences, the rider's wound otherwise.</summary>
    public static int Wound(Creature c, ModelAnimations? model, int asked) =>
        Choose(c, model, asked, 186, MountedWound);

    /// <summary>Mounted attacks switch to the readied block sequences, the rider's block otherwise.</summary>
    public static int Block(Creature c, ModelAnimations? model, int asked) =>
        Choose(c, model, asked, 188, MountedBlock);

    /// <summary>Mounted attacks switch to the ridden use item sequences, the rider's action otherwise.</summary>
    public static int UseItem(Creature c, ModelAnimations? model, int asked) =>
        Choose(c, model, asked, 191, MountedUse);

    /// <summary>A held creature stands still and a rider takes the ridden sequence; no model is consulted.</summary>
    public static int Steal(Creature c, int asked)
    {
        // A held creature returns sequence 0.
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return 0;
        return (c.AiFlags & CreatureFlags.Rider) != 0 ? 182 : asked;
    }

    /// <summary>
    /// A raised flier throws with the first loaded mounted sequence; a rider with the
    /// first loaded ridden throw, or its ready pose; any other creature with the asked
    /// sequence if loaded, else the first loaded fallback, else none.
    /// </summary>
    public static int Throw(Creature c, ModelAnimations? model, int asked)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return 0;
        // A flier with none of its list loaded falls through to the rider and asked checks.
        if (CarriesFlier(c))
            if (FirstLoaded(model, MountedThrow) is int flier)
                return flier;
        if ((c.AiFlags & CreatureFlags.Rider) != 0)
            return FirstLoaded(model, RiderThrows) ?? RiderReady;
        // Without a model nothing counts as loaded, so a plain creature then gets 0.
        return Has(model, asked) ? asked : FirstLoaded(model, ThrowFallbacks) ?? 0;
    }

    /// <summary>
    /// A held creature holds its pose; a raised creature off its feet dies through the
    /// first loaded mounted death, and a rider through its ridden one.
    /// </summary>
    public static int Death(Creature c, ModelAnimations? model, int asked)
    {
        // Held creatures return a fixed pose here, not 0.
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return HeldStillDeath;
        // Unlike the attack choices, this also applies to a raised creature that is sinking or
        // landed, not only hovering.
        if (MountOffItsFeet(c) && FirstLoaded(model, MountedDeath) is int death)
            return death;
        // The rider's sequence is returned without checking the model.
        return (c.AiFlags & CreatureFlags.Rider) != 0 ? 187 : asked;
    }

    /// <summary>A held creature keeps its fall pose; a raised creature off its feet falls through the mounted descent if loaded.</summary>
    public static int DeadDown(Creature c, ModelAnimations? model, int asked)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return HeldStillFall;
        return MountOffItsFeet(c) && Has(model, 143) ? 143 : asked;
    }

    private static int Choose(Creature c, ModelAnimations? model, int asked,
        int rider, ReadOnlySpan<int> mounted)
    {
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return 0;
        // A flier with nothing loaded falls through to the rider and asked choices.
        if (CarriesFlier(c) && FirstLoaded(model, mounted) is int flier)
            return flier;
        // The rider's sequence is returned without checking the model.
        return (c.AiFlags & CreatureFlags.Rider) != 0 ? rider : asked;
    }

    private static bool CarriesFlier(Creature c) =>
        (c.AiFlags & CreatureFlags.Mount) != 0 && (c.Flags & MoveFlags.Hover) != 0;

    private static bool MountOffItsFeet(Creature c) =>
        (c.AiFlags & CreatureFlags.Mount) != 0 &&
        ((c.Flags & MoveFlags.Hover) != 0 ||
         (c.Flags2 & (MoveFlags2.Sinking | MoveFlags2.Landed)) != 0);

    private static int? FirstLoaded(ModelAnimations? model, ReadOnlySpan<int> sequences)
    {
        foreach (int seq in sequences)
            if (Has(model, seq)) return seq;
        return null;
    }

    /// <summary>
    /// A null model counts as having nothing loaded.
    /// </summary>
    private static bool Has(ModelAnimations? model, int seq) =>
        model?.IsLoaded(seq) ?? false;
}
