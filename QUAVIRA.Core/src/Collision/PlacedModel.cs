namespace QUAVIRA.Core.Collision;

// One animated model's placement for a collision run. Pivot is the object-space pivot.
public readonly record struct PlacedModel(
    Vec3 Mins,
    Vec3 Maxs,
    Vec3 Origin,
    bool Turns,
    Vec3 Pivot,
    Mat3 Turn,
    bool Moves);
