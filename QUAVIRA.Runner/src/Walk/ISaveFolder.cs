namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The game's save slots, as the save and load screens use them: a slot's save by number, and
/// the time of day a save is written at.
/// </summary>
public interface ISaveFolder
{
    /// <summary>The save in the slot; null when the slot is empty.</summary>
    byte[]? Read(int slot);

    /// <summary>Writes the save into the slot, replacing what it held.</summary>
    void Write(int slot, byte[] bytes);

    /// <summary>The time of day, as the saves are stamped with it.</summary>
    DateTime Now { get; }
}
