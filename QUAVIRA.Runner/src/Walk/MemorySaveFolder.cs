namespace QUAVIRA.Runner.Walk;

/// <summary>The game's save slots for a player session. The game keeps its saves in
/// its own folder; this one keeps them in memory instead, and records every
/// slot the session writes so the host can write them back where its player
/// keeps the game.</summary>
public sealed class MemorySaveFolder : QUAVIRA.Runner.Flow.IPlayerFolder, ISaveFolder
{
    private readonly Dictionary<int, byte[]> _slots;
    private readonly Dictionary<string, byte[]> _files;
    private int? _newest;

    public MemorySaveFolder(IReadOnlyDictionary<int, byte[]> slots, DateTime now)
    {
        Now = now;
        // Copies the dictionary so writes don't reach the caller's. The byte arrays themselves are
        // shared.
        _slots = new Dictionary<int, byte[]>(slots);
        _files = new();
        // Before any write, the newest slot is the highest slot given. Slots 1, 4 and 2 give 4; no
        // slots give null.
        _newest = slots.Count == 0 ? null : slots.Keys.Max();
        Written = new();
    }

    /// <summary>The slots written this session, keyed by slot.</summary>
    public Dictionary<int, byte[]> Written { get; }

    public byte[]? Read(int slot) => _slots.GetValueOrDefault(slot);

    public void Write(int slot, byte[] bytes)
    {
        _slots[slot] = bytes;
        Written[slot] = bytes;
        // After a write, the slot last written is the newest, even when it is lower than others.
        _newest = slot;
    }

    public int? Newest() => _newest;

    public byte[]? ReadFile(string name) => _files.GetValueOrDefault(name);

    /// <summary>
    /// Named files stay in memory only and are never added to Written.
    /// </summary>
    public void WriteFile(string name, byte[] bytes) => _files[name] = bytes;

    /// <summary>The time the folder was created with.</summary>
    public DateTime Now { get; }
}
