namespace QUAVIRA.Content.Terrain;

/// <summary>
/// Normalises a tile name: of its four rotations the ordinally least is the
/// canonical one, and the draw flag is cleared from its last character.
/// </summary>
public static class TileNames
{
    private const int NameLength = 4;
    private const byte DrawFlagBit = 128;

    /// <summary>
    /// Returns the least of a name's rotations, its last character's draw flag
    /// cleared, and the turns that reach it.
    /// </summary>
    public static (string Name, int Turns) Canonical(string name)
    {
        if (name.Length != NameLength)
        {
            throw new ArgumentException($"tile name '{name}' is not {NameLength} characters", nameof(name));
        }

        // This holds the least rotation found so far and starts as the unturned name, with turns
        // 0.
        char[] greatest = name.ToCharArray();
        int turns = 0;
        for (int turn = 1; turn < NameLength; turn++)
        {
            char[] turned = new char[NameLength];
            for (int i = 0; i < NameLength; i++)
            {
                // Turning right by one moves the last character first: "abcd" at turn 1 is "dabc".
                turned[i] = name[(i - turn + NameLength) % NameLength];
            }

            // The strict comparison keeps the smallest turn on a tie. For "abab", turns 0 and 2
            // match and 0 is kept.
            if (string.CompareOrdinal(new string(turned), new string(greatest)) < 0)
            {
                turns = turn;
                greatest = turned;
            }
        }

        // The flag is cleared only after choosing, so the flag bit still takes part in the
        // comparison.
        greatest[3] = (char)(greatest[3] & ~DrawFlagBit);
        return (new string(greatest), turns % NameLength);
    }
}
