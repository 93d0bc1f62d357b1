using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Recording;

/// <summary>
/// An <see cref="IPlayerFolder"/> that records each read and write by name and
/// passes them on to the folder it wraps, so that a replay finds the files as the
/// recorded run found them.
/// </summary>
public sealed class RecordingPlayerFolder(IPlayerFolder inner, SessionRecorder recorder) : IPlayerFolder
{
    /// <summary>The save cell's name within the recording.</summary>
    public static string SlotName(int slot) => "slot/" + slot.ToString("00");

    /// <summary>A named file's name within the recording.</summary>
    public static string FileName(string name) => "file/" + name;

    /// <summary>The folder this one wraps.</summary>
    public IPlayerFolder Inner => inner;

    /// <summary>The folder under a recorder's wrapper: itself, if not recording.</summary>
    public static ISaveFolder Real(ISaveFolder folder) =>
        folder is RecordingPlayerFolder recording ? recording.Inner : folder;

    /// <inheritdoc/>
    public byte[] Read(int slot)
    {
        // The bytes are recorded after the inner read, so the recording holds exactly what the
        // game was given.
        byte[] bytes = inner.Read(slot);
        recorder.Read(SlotName(slot), bytes);
        return bytes;
    }

    /// <inheritdoc/>
    public void Write(int slot, byte[] bytes)
    {
        // The write is recorded before it is passed on, so a write the inner folder fails still
        // appears. Only the name is recorded, not the bytes.
        recorder.Wrote(SlotName(slot));
        inner.Write(slot, bytes);
    }

    /// <inheritdoc/>
    public DateTime Now
    {
        get
        {
            // Every read is recorded, in order. A replay hands back one recorded value per read,
            // so two reads here mean two entries.
            DateTime now = inner.Now;
            recorder.Now(now);
            return now;
        }
    }

    /// <inheritdoc/>
    public int? Newest() => inner.Newest();

    /// <inheritdoc/>
    public byte[]? ReadFile(string name)
    {
        byte[]? bytes = inner.ReadFile(name);
        // A missing file's null is passed to the recorder as well.
        recorder.Read(FileName(name), bytes);
        return bytes;
    }

    /// <inheritdoc/>
    public void WriteFile(string name, byte[] bytes)
    {
        recorder.Wrote(FileName(name));
        inner.WriteFile(name, bytes);
    }
}
