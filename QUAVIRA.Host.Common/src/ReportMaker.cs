using QUAVIRA.Recording;
using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>
/// Makes a problem report: one <c>.zip</c> holding the session's recording at
/// <c>recording/recording.wwrec</c>, the glitch marks waiting for a report at <c>marks.json</c> with their
/// pictures, and the picture of the screen where there is one, as <see cref="ReportFile"/> reads it back.
/// Each returns the words to tell the player.
/// </summary>
internal static class ReportMaker
{
    /// <summary>The entry the recording is packed under.</summary>
    public const string RecordingEntry = "recording/" + SessionRecording.FileName;

    /// <summary>The entry the picture of the screen is packed under.</summary>
    public const string ScreenEntry = "screen.png";

    /// <summary>Where a run that failed keeps its recording for the launcher's report.</summary>
    public static string CrashRecordingPath(string settingsPath) =>
        Path.Combine(ReportPacker.FolderBeside(settingsPath), "crash-" + SessionRecording.FileName);

    /// <summary>A report of the session being played, with the marks pending and the screen's picture.</summary>
    /// <param name="run">The run the marks of this session were filed under.</param>
    public static string MakeInGame(string settingsPath, SessionRecorder recorder, byte[]? screen, string run)
    {
        try
        {
            var pending = PendingMarks.Collect(settingsPath, run);
            string path = Make(settingsPath, recorder.Snapshot().ToBytes(), pending.Book, screen);
            pending.Remove();
            return $"The problem report is saved as {path}. The recording: {recorder.Describe()}; "
                + $"{pending.Book.Count} glitch mark(s){(screen is null ? "" : " and the picture of the screen")}.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "The problem report could not be saved: " + e.Message;
        }
    }

    /// <summary>A report from the launcher: the recording the last run kept when it failed, with the
    /// marks pending; none where no run has failed.</summary>
    public static string MakeFromLauncher(string settingsPath)
    {
        string crash = CrashRecordingPath(settingsPath);
        if (!File.Exists(crash))
            return "There is no recording of a failed run to report. A problem met in the game is reported "
                + "from the game itself, with Ctrl+F12.";
        try
        {
            // Marks from any earlier run are all taken, none of them this recording's own moment.
            var pending = PendingMarks.Collect(settingsPath, null);
            string path = Make(settingsPath, File.ReadAllBytes(crash), pending.Book, null);
            pending.Remove();
            // The recording is in the report now, so the next failure keeps its own.
            File.Delete(crash);
            return $"The problem report is saved as {path}, with the recording of the run that failed and "
                + $"{pending.Book.Count} glitch mark(s).";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "The problem report could not be saved: " + e.Message;
        }
    }

    private static string Make(string settingsPath, byte[] recording, MarkBook marks, byte[]? screen)
    {
        var entries = new List<(string, byte[])> { (RecordingEntry, recording) };
        // The marks' list is packed even when empty, so every report reads the same way.
        entries.Add((GlitchMark.FileName, GlitchMark.ToJson(marks.Marks)));
        entries.AddRange(marks.Files.Select(f => (f.Key, f.Value)));
        if (screen is not null)
            entries.Add((ScreenEntry, screen));
        return ReportPacker.Pack(settingsPath, entries);
    }
}
