using System.IO;
using System.Linq;
using System.Text.Json;
using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The place a mark waits at when the report could not take it yet: the report is away,
/// or its recording is still being written. A mark is made from what is on the player's
/// screen, so it is filed there at once; the shelf it was meant for takes it with the first
/// report that can, a line saying where it came from. Folders, like the shelf: the numbering
/// is then decided among the reports that are actually there.
/// </summary>
internal static class PendingMarks
{
    public const string FolderName = "marks-pending";
    /// A mark's own file.
    public const string MarkFile = "mark.json";
    /// The note a mark left from an earlier run gets, where it is moved in: the new
    /// recording has nothing to show that moment (defect-018).
    public const string EarlierRun = "[from an earlier run: this report's recording is not of it] ";
    /// Every mark made in this run is filed under it: a mark moved to a NEW run's report
    /// is told by its note from one from an EARLIER run (defect-018).
    public static string NewRun() => DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
    public static string FolderBeside(string settingsPath) =>
        Path.Combine(ReportPacker.FolderBeside(settingsPath), FolderName);
    /// Files a mark whole -- its pictures under their shelf names, the mark by name and
    /// numbers, all in one folder the next report can take up and can throw away. Numbered
    /// by the run it was marked in and its own number.
    public static string Save(string settingsPath, string run, GlitchMark mark,
        IReadOnlyDictionary<string, byte[]> pictures)
    {
        // The name is the run, a dash, and the mark number in three digits: mark 7 gives "-007".
        var folder = Path.Combine(FolderBeside(settingsPath), $"{run}-{mark.Number:D3}");
        // The mark is built under ".part", which Folders skips, so a half-made mark is never
        // collected. A leftover from an interrupted save is cleared first.
        var part = folder + ".part";
        if (Directory.Exists(part))
            Directory.Delete(part, recursive: true);
        Directory.CreateDirectory(part);
        File.WriteAllBytes(Path.Combine(part, MarkFile), GlitchMark.ToJson([mark]));
        foreach (var (name, bytes) in pictures)
            File.WriteAllBytes(Path.Combine(part, name), bytes);
        // A mark with the same run and number replaces the earlier one.
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        Directory.Move(part, folder);  // atomic: never read half-made
        return folder;
    }

    public static int Count(string settingsPath) => Folders(settingsPath).Count;
    /// The marks waiting with the host: their pictures read back, renamed and numbered for
    /// the shelf of the next report. A mark from an earlier run gets it noted: the new
    /// recording has nothing to show that moment. Folders read but not taken: the report
    /// removes them once the filing is done.
    public static PendingSet Collect(string settingsPath, string currentRun)
    {
        var book = new MarkBook();
        var folders = new List<string>();
        foreach (var folder in Folders(settingsPath))
        {
            try
            {
                // The dash keeps a run whose name merely begins with the current one from counting
                // as current. With no current run, nothing is marked as earlier.
                if (Read(folder, earlier: currentRun is not null && !Path.GetFileName(folder).StartsWith(currentRun + "-", StringComparison.Ordinal),
                    book.NextNumber) is (var mark, var pictures))
                {
                    // Numbers come from the book in folder order, so the marks are renumbered
                    // among those actually collected.
                    book.Add(mark, pictures);
                    // Only folders that yielded a mark are listed for removal; skipped or
                    // unreadable ones stay on disk.
                    folders.Add(folder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // One bad folder is reported and skipped; the rest are still collected.
                Console.Error.WriteLine("report: the pending mark " + Path.GetFileName(folder) + " could not be read: " + ex.Message);
            }
        }
        return new PendingSet(book, folders);
    }
    static List<string> Folders(string settingsPath)
    {
        var folder = FolderBeside(settingsPath);
        return Directory.Exists(folder)
            ? [.. Directory.EnumerateDirectories(folder)
                .Where(d => !d.EndsWith(".part", StringComparison.Ordinal)
                    && File.Exists(Path.Combine(d, MarkFile)))
                .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal)]
            : [];
    }
    static (GlitchMark, Dictionary<string, byte[]>)? Read(string folder, bool earlier, int number)
    {
        var marks = GlitchMark.FromJson(File.ReadAllBytes(Path.Combine(folder, MarkFile)));
        // Save always writes exactly one mark; any other count skips the folder and leaves it in
        // place.
        if (marks is not { Count: 1 })
            return null;
        var mark = marks[0];
        var pictures = new Dictionary<string, byte[]>();
        // The pictures move with the mark: each is read once and renamed for the number the
        // mark is taken to be. A picture gone from the folder is no reason to lose the mark.
        string Carry(string old, string name)
        {
            var path = Path.Combine(folder, old);
            // Only a bare file name inside this folder is taken. An empty name, a path, or a
            // missing file gives "", and the mark is kept without that picture.
            if (old.Length == 0 || Path.GetFileName(old) != old || !File.Exists(path))
                return "";
            pictures[name] = File.ReadAllBytes(path);
            return name;
        }
        var picture = Carry(mark.Picture, MarkBook.PictureName(number));
        // Crops are numbered from 1, in spot order.
        var spots = mark.Spots.Select((s, i) => s with { Crop = Carry(s.Crop, MarkBook.CropName(number, i + 1)) }).ToList();
        return (mark with { Number = number, Note = (earlier ? EarlierRun : "") + mark.Note, Picture = picture, Spots = spots }, pictures);
    }
}
