using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Recording;

/// <summary>
/// An <see cref="IPlayerFolder"/> that reads from what a recording captured,
/// writes only back into its own copy, and reports the recorded times of day in
/// their recorded order.
/// </summary>
public sealed class ReplayPlayerFolder : IPlayerFolder
{
    /// <summary>
    /// Files are kept by their recording names ("slot/NN", "file/…"). Writes land here, so a later
    /// read in the same replay sees them.
    /// </summary>
    readonly Dictionary<string, byte[]> _now;
    Queue<long> nows;

    /// <summary>
    /// A folder over a copy of the recorded files, reporting the
    /// <paramref name="nows"/> times of day in order; the queue is not copied.
    /// </summary>
    public ReplayPlayerFolder(IReadOnlyDictionary<string, byte[]> recorded,
                              Queue<long> nows)
    {
        // The caller's queue is kept, not copied, so each read of Now here also empties it.
        this.nows = nows;

        // Writes replace entries in this dictionary, never in the recorded one; the byte arrays
        // themselves are shared. Names compare ordinally, so case counts.
        _now = new(recorded, StringComparer.Ordinal);
    }

    /// <inheritdoc/>
    public byte[]? Read(int slot) =>
        _now.GetValueOrDefault(RecordingPlayerFolder.SlotName(slot));

    /// <inheritdoc/>
    public void Write(int slot, byte[] bytes) =>
        _now[RecordingPlayerFolder.SlotName(slot)] = bytes;

    /// <inheritdoc/>
    public DateTime Now
    {
        get
        {
            // Reading more times than recorded throws. Reading fewer times leaves values unused
            // without any error here.
            if (nows.Count <= 0)
                throw new ReplayDivergedException(
                    "the game asked for the time of day more often than the recording did");

            // The DateTime is rebuilt from ticks alone, so its Kind is always Unspecified.
            return new DateTime(nows.Dequeue());
        }
    }

    /// <inheritdoc/>
    public int? Newest() => null;

    /// <inheritdoc/>
    public byte[]? ReadFile(string name) =>
        _now.GetValueOrDefault(RecordingPlayerFolder.FileName(name));

    /// <inheritdoc/>
    public void WriteFile(string name, byte[] bytes) =>
        _now[RecordingPlayerFolder.FileName(name)] = bytes;
}

/// <summary>
/// The recording asks for something the replay does not reproduce, or the replay
/// asks for something the recording never recorded.
/// </summary>
public sealed class ReplayDivergedException : Exception
{
    /// <summary>A playback that has diverged, and where.</summary>
    public ReplayDivergedException(string message) : base(message)
    { }
}
