using QUAVIRA.Host.Common;
using QUAVIRA.HostApi;
using QUAVIRA.Recording;
using QUAVIRA.Recording.Marks;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

public sealed class ReportTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("report-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_problem_report_reads_back_with_its_recording_and_the_pending_marks()
    {
        string settings = Path.Combine(_folder, "settings.json");
        var recorder = new SessionRecorder("tests", "abc123");
        recorder.WalkBegan("{}", showsLoading: false);
        recorder.Input(new FrameInput(0, 16, 0, 0, 0, -1));
        recorder.Output(5);
        var mark = new GlitchMark(1, 1, 1, "0000000000000005", "a wall is missing", "software renderer",
            640, 480, "World", "", MarkBook.PictureName(1), []);
        PendingMarks.Save(settings, "run", mark, new Dictionary<string, byte[]> { [MarkBook.PictureName(1)] = [1, 2, 3] });

        ReportMaker.MakeInGame(settings, recorder, [9, 9], "run");

        var report = ReportFile.Read(Assert.Single(Directory.GetFiles(ReportPacker.FolderBeside(settings), "*.zip")));
        Assert.Equal(recorder.Snapshot().Header.Frames, report.Recording.Header.Frames);
        Assert.Equal("a wall is missing", Assert.Single(report.Marks).Note);
        // The marks went into the report, so none is left waiting for the next one.
        Assert.Equal(0, PendingMarks.Count(settings));
    }

    [Fact]
    public void The_launcher_reports_the_recording_a_failed_run_kept_once()
    {
        string settings = Path.Combine(_folder, "settings.json");
        var recorder = new SessionRecorder("tests", "abc123");
        recorder.WalkBegan("{}", showsLoading: false);
        SafeFile.Write(ReportMaker.CrashRecordingPath(settings), recorder.Snapshot().ToBytes(), false, null);

        ReportMaker.MakeFromLauncher(settings);
        ReportMaker.MakeFromLauncher(settings);

        var report = ReportFile.Read(Assert.Single(Directory.GetFiles(ReportPacker.FolderBeside(settings), "*.zip")));
        Assert.Equal("tests", report.Recording.Header.Program);
        Assert.False(File.Exists(ReportMaker.CrashRecordingPath(settings)));
    }
}
