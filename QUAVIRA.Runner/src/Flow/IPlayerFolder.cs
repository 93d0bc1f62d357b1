using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Flow;

/// <summary>
/// Where a player keeps the game: the save slots, and the named files beside them (the guild's
/// roster and the shops' files).
/// </summary>
public interface IPlayerFolder : ISaveFolder
{
    /// <summary>The slot written most recently; null when no slot holds a save.</summary>
    int? Newest();

    /// <summary>The named file; null when there is none.</summary>
    byte[]? ReadFile(string name);

    /// <summary>Writes the named file, replacing what it held.</summary>
    void WriteFile(string name, byte[] bytes);
}
