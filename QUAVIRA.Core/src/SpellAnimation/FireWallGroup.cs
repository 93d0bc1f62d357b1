namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One of the thirty-two fire-wall slots the fire wall spell keeps alive.
/// </summary>
public sealed class FireWallGroup
{
    public const int Groups = 32;

    public const int MostPieces = 16;

    public uint Count;

    /// <summary>
    /// Both arrays are fixed at MostPieces entries.
    /// </summary>
    public int[] Emitters { get; } = new int[MostPieces];

    public Vec3[] Places { get; } = new Vec3[MostPieces];
}
