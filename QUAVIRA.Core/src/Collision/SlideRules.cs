namespace QUAVIRA.Core.Collision;

// Per-caller tuning knobs of the slide.
public readonly record struct SlideRules(
    // Skip this model's planes and polys.
    int SkipModel,
    // Re-orient sloped planes onto the floor plane.
    bool CorrectSlopes,
    // Do not re-orient sloped planes onto the floor plane.
    bool FlatPlanes);
