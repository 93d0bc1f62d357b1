using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Replay;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Recording;

/// <summary>
/// Plays a played session folder up to a frame, returning the frame's output and
/// the walk's game.
/// </summary>
public static class SessionFrame
{
    /// <summary>
    /// Plays the <paramref name="save"/> over the folder of recorded inputs, up
    /// through 1-based frame <paramref name="frame"/>, and returns the walk's game,
    /// the last output and how many frames were played.
    /// </summary>
    public static (WalkGame? Game, FrameOutput Output, int Played) Play(
        string folder, byte[] save, IGameFiles files, int frame)
    {
        // All names are relative to the session folder.
        bool Has(string name) => File.Exists(Path.Combine(folder, name));

        string[] Lines(string name) => File.ReadAllLines(Path.Combine(folder, name));

        // RecordedSession picks the trace and log file names from whichever files exist.
        RecordedSession session =
            RecordedSession.Parse(
                Lines(RecordedSession.TraceFileIn(Has)), Lines("input.txt"),
                Lines(RecordedSession.LogFileIn(Has)));

        // A screen file that is absent comes back null rather than failing the read.
        IReadOnlyList<RecordedScreenTurn> screens =
            RecordedScreens.Load(name => Has(name) ? Lines(name) : null);

        // The save sits in slot 0 of an in-memory folder. The time of day is the current one, not
        // a recorded one.
        SessionReplay replay =
            SessionReplay.FromSave(session, save, files, null, screens,
                new MemorySaveFolder(new Dictionary<int, byte[]>() { [0] = save },
                                     DateTime.Now));

        // The mouse file is optional; when it is absent, null is parsed.
        replay.Mouse =
            RecordedMouse.Parse(Has("baseline-mouse.tsv")
                                    ? Lines("baseline-mouse.tsv") : null);

        replay.Run(frame, false);

        return (replay.Game, replay.LastOutput ?? default, replay.Played);
    }
}
