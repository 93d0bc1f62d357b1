using System.IO.Compression;

namespace QUAVIRA.Recording.Marks;

/// <summary>Everything a glitch report shall hold — the session recording and the marks pinned
/// in it — read from a <c>.zip</c> report (the recording at <c>recording/recording.wwrec</c>, the
/// marks at <c>marks.json</c>) or from a bare <c>.wwrec</c> (the marks beside it).</summary>
/// <param name="Recording">The session recording.</param>
/// <param name="Marks">The pinned marks; empty where the report holds none.</param>
public sealed record ReportFile(SessionRecording Recording, IReadOnlyList<GlitchMark> Marks)
{
    public static ReportFile Read(string file)
    {
        // Any name not ending in .zip, in any letter case, is read as a bare recording.
        if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Resolving the full path first gives a bare file name its folder. Every recording in
            // that folder shares one marks.json.
            var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".";
            var recording = SessionRecording.Read(File.ReadAllBytes(file));
            var marks = File.Exists(Path.Combine(dir, "marks.json"))
                ? GlitchMark.FromJson(File.ReadAllBytes(Path.Combine(dir, "marks.json"))) : [];
            return new ReportFile(recording, marks);
        }
        using var zip = ZipFile.OpenRead(file);
        // A report without a recording is rejected, while absent marks only leave the list empty.
        var wwrec = Bytes(zip, "recording/recording.wwrec")
            ?? throw new InvalidDataException("the report holds no recording");
        var markFile = Bytes(zip, "marks.json");
        return new ReportFile(SessionRecording.Read(wwrec), markFile is null ? [] : GlitchMark.FromJson(markFile));
    }

    /// <summary>
    /// Returns null for an absent entry. The bytes are copied out while the archive is still open.
    /// </summary>
    private static byte[]? Bytes(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var read = entry.Open();
        using var bytes = new MemoryStream();
        read.CopyTo(bytes);
        return bytes.ToArray();
    }
}
