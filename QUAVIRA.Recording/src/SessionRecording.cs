using System.IO.Compression;
using System.Text.Json;

namespace QUAVIRA.Recording;

/// <summary>
/// Everything a session needs to be seen again: its header, the tape, and
/// the files it read, packed into one zip file.
/// </summary>
public sealed class SessionRecording
{
    public const string FileName = "recording.wwrec";

    public required RecordingHeader Header { get; init; }
    /// <summary>
    /// The whole tape, append-only from a play-through's beginning.
    /// </summary>
    public required byte[] Tape { get; init; }
    public required IReadOnlyDictionary<string, byte[]> Files { get; init; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable once the archive is disposed. The archive finishes
        // writing only on that disposal, so ToArray must come after this block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var part = zip.CreateEntry("recording.json").Open())
            {
                JsonSerializer.Serialize(part, Header, Json);
            }

            using (var part = zip.CreateEntry("tape.bin", CompressionLevel.NoCompression).Open())
            {
                part.Write(Tape);
            }
            foreach (var (key, bytes) in Files)
            {
                // The files/ prefix is stripped again by Read. Keys such as walk/1.sav become
                // nested paths.
                using var part = zip.CreateEntry("files/" + key).Open();
                part.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the header, the tape and the files; a recording in any other
    /// format than this program's is refused.
    /// </summary>
    public static SessionRecording Read(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var header = JsonSerializer.Deserialize<RecordingHeader>(Entry(zip, "recording.json"))
            ?? throw new InvalidDataException("no recording.json");
        // Checked before the tape and files are read. Any format other than CurrentFormat is
        // refused, older or newer.
        if (header.Format != RecordingHeader.CurrentFormat)
            throw new InvalidDataException(
                $"recording format {header.Format}: this program reads format {RecordingHeader.CurrentFormat}");

        // Entries with an empty Name are folders and are skipped. Two entries with the same full
        // name make ToDictionary throw.
        var files = zip.Entries
            .Where(e => e.FullName.StartsWith("files/", StringComparison.Ordinal) && e.Name.Length > 0)
            .ToDictionary(e => e.FullName["files/".Length..], e => Entry(zip, e.FullName), StringComparer.Ordinal);

        return new SessionRecording
        {
            Header = header,
            Tape = Entry(zip, "tape.bin"),
            Files = files,
        };
    }

    private static byte[] Entry(ZipArchive zip, string name)
    {
        // A missing entry fails with its name rather than with a null.
        using var part = (zip.GetEntry(name) ?? throw new InvalidDataException($"no {name}"))
            .Open();
        using var buffer = new MemoryStream();
        part.CopyTo(buffer);
        return buffer.ToArray();
    }
}
