namespace QUAVIRA.Core.Screens;

/// <summary>
/// One shop's list kind: the picker screen, its operations, texts, and a name title.
/// </summary>
/// <param name="Screen">The picker screen to open.</param>
/// <param name="Operations">The operation codes, in order.</param>
/// <param name="Texts">The operation texts, in order.</param>
/// <param name="EnchantScreen">The enchant result list's screen.</param>
/// <param name="EnchantTexts">The enchant result list's texts.</param>
/// <param name="NameTitle">The name line's title.</param>
public sealed record ShopListKind(
    BuildingScreen Screen,
    IReadOnlyList<int> Operations,
    IReadOnlyList<string> Texts,
    BuildingScreen EnchantScreen,
    IReadOnlyList<string> EnchantTexts,
    string NameTitle)
{
    /// <summary>
    /// Gets the mode operations, identical in every shop.
    /// </summary>
    public static IReadOnlyList<int> ModeOperations { get; } = [3, 4, 5, 7, 61, 54, 73];

    /// <summary>
    /// Reads the mode of an operation code.
    /// </summary>
    /// <param name="operation">The operation code.</param>
    /// <returns>The mode, or null when the operation is not a mode.</returns>
    public static ShopMode? ModeOf(int operation)
    {
        // A mode's value is its place in ModeOperations, so operation 61 reads as mode four; any
        // other code gives null.
        int mode = Array.IndexOf(ModeOperations.ToArray(), operation);
        return mode < 0 ? null : (ShopMode)mode;
    }

    /// <summary>
    /// Finds this kind's ball of a mode: the operation's index here.
    /// </summary>
    /// <param name="mode">The mode.</param>
    /// <returns>The ball, or -1.</returns>
    public int BallOf(ShopMode mode)
    {
        // The ball is the position in this kind's own Operations, so their order decides it; a
        // shop lacking the mode's code gives -1.
        return Array.IndexOf(Operations.ToArray(), ModeOperations[(int)mode]);
    }
}
