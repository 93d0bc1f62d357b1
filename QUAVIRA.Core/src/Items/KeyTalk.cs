namespace QUAVIRA.Core.Items;

/// <summary>
/// The lines a key use says.
/// </summary>
public enum KeyTalk
{
    /// <summary>
    /// The explicit numbers have gaps, so casting other ints gives unnamed values.
    /// </summary>
    NothingInHand = 7,
    Fits = 21,
    WrongItem = 22,
}
