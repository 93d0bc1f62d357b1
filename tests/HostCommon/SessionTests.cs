using QUAVIRA.Content;
using QUAVIRA.Host.Common;
using QUAVIRA.Recording;
using QUAVIRA.Runner.Replay;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

/// <summary>The replays of played sessions and of whole recordings, through <see cref="MenuHost.Start"/>.</summary>
public sealed class SessionTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("session-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_session_folder_s_town_screens_are_read_and_the_town_opens_from_the_first_hub_seed()
    {
        File.WriteAllLines(Path.Combine(_folder, "baseline-screen.tsv"), ["#turn\tframe\ttime\thook\tseed", "1\t0\t120\t2\t0000beef"]);
        File.WriteAllLines(Path.Combine(_folder, "baseline-screen.log"), ["trace: first frame at 100"]);
        // No supported executable is here, so the town stops at its check, past the script read.
        File.WriteAllBytes(Path.Combine(_folder, "deep6.exe"), new byte[1024]);

        var e = Assert.Throws<ContentFormatException>(() => StartTests.Start("--session", _folder, "--game", _folder));
        Assert.Contains("unsupported executable", e.Message);
    }

    [Fact]
    public void A_report_without_marks_is_played_to_its_end()
    {
        string settings = Path.Combine(_folder, "settings.json");
        var recorder = new SessionRecorder(ProductVersion.Text, ProductVersion.Commit);
        recorder.SettingsChanged("{}");
        SafeFile.Write(ReportMaker.CrashRecordingPath(settings), recorder.Snapshot().ToBytes(), false, null);
        ReportMaker.MakeFromLauncher(settings);
        string report = Assert.Single(Directory.GetFiles(ReportPacker.FolderBeside(settings), "*.zip"));

        Assert.Equal(0, StartTests.Start("--report", report, "--game", _folder));
    }

    [Fact]
    public void A_key_line_logged_late_still_holds_its_key_down_for_the_tap()
    {
        var session = RecordedSession.Parse(["#n\th\tt", "1\t0\t0"], ["key p", "key p"],
            ["input: line 1 done at 1000", "trace: first frame at 1500", "input: line 2 done at 5000"]);

        var tap = session.Commands.Where(c => c.Line == 2).ToList();
        Assert.Equal((RecordedCommandKind.Down, 3500L), (tap[0].Kind, tap[0].AtMs));
        Assert.Equal((RecordedCommandKind.Up, 3600L), (tap[1].Kind, tap[1].AtMs));
    }
}
