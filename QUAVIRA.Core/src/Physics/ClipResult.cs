namespace QUAVIRA.Core.Physics;

/// <summary>The outcome of a terrain clip from a start point towards an end point.</summary>
public readonly record struct ClipResult(int Returned, Vec3 End, int ClipFlags,
    int FloorType, int FloorBsp, float FloorDistance, Vec3 FloorNormal,
    Vec3 SpecialDirection)
{
    /// <summary>
    /// The 4 bit of Returned is set when the end lies in solid.
    /// </summary>
    public bool EndsInSolid => (Returned & 4) != 0;
}
