using System.Globalization;
using System.Text;
using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Runner;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Recording;

/// <summary>The outcome of playing a recording back.</summary>
/// <param name="Same">Whether the replay came out as the recording did.</param>
/// <param name="Complete">Whether the replay played the recording to its end.</param>
/// <param name="Frames">How many frames were played.</param>
/// <param name="Walks">How many walks were played.</param>
/// <param name="Hash">
/// The running value of the per-frame hash over the frames of the last walk
/// played; equal values are a strong, though not proof, evidence of the same
/// visible output.
/// </param>
/// <param name="Message">What came of it.</param>
/// <param name="Failure">
/// The game's failure in full, if the game failed; empty for every other outcome.
/// </param>
public sealed record ReplayResult(bool Same, bool Complete, long Frames, int Walks, ulong Hash,
                                  string Message, string Failure = "");

/// <summary>
/// The walk and frame a replay actually reached, for taking a picture of it; dispose it.
/// </summary>
/// <param name="Result">How the replay ended there.</param>
/// <param name="Game">The walk in progress; null if it ended before the frame asked for.</param>
/// <param name="Output">The last frame drawn; empty if no frame was.</param>
/// <param name="Runner">The runner of the walk kept alive; null with no walk.</param>
public sealed record ReachedFrame(ReplayResult Result, WalkGame? Game, FrameOutput Output,
                                  GameRunner? Runner) : IDisposable
{
    /// <summary>Whether the named walk and frame was found at all.</summary>
    public bool Reached => Game is not null;

    /// <summary>Releases the walk's runner.</summary>
    public void Dispose() => Runner?.Dispose();
}

/// <summary>
/// Plays a recording back: the recorded files are fed to a real
/// <see cref="ProgramFlow"/>, the recorded user input is fed to a real walk, and
/// the checkpoints are verified.
/// </summary>
public static class ReportReplay
{
    /// <summary>Replays a recording, verifying it.</summary>
    public static ReplayResult Run(SessionRecording recording, IGameFiles files)
    {
        using ReachedFrame reached = Go(recording, files, null);
        // The using disposes any runner Go kept alive, since only the result is wanted.
        return reached.Result;
    }

    /// <summary>
    /// Replays a recording up to the named 1-based <paramref name="walk"/> and
    /// 1-based <paramref name="frame"/> of it, whose walk is left alive and
    /// returned in the walk and output with its result.
    /// </summary>
    public static ReachedFrame Reach(SessionRecording recording, IGameFiles files,
                                     int walk, long frame) =>
        Go(recording, files, (walk, frame));

    /// <summary>
    /// stopAt is null to play to the end. Otherwise it is the 1-based walk and the 1-based frame
    /// within that walk.
    /// </summary>
    static ReachedFrame Go(SessionRecording recording, IGameFiles files, (int, long)? stopAt)
    {
        // The tape is materialised because it is filtered twice below and then walked once more.
        List<TapeEntry> tape = TapeReader.Read(TapeWriter.Unpack(recording.Tape)).ToList();

        // The recorded values are fed in recorded order, without looking for them.
        Queue<uint> clocks = new(tape.OfType<ClockEntry>().Select(e => e.Value));

        Queue<long> nows = new(tape.OfType<NowEntry>().Select(e => e.Ticks));

        ReplayPlayerFolder folder = new(recording.Files, nows);

        // The clock is fed like the times of day: each call takes the next recorded value, and
        // running out counts as divergence.
        ProgramFlow flow = new(files, folder,
            () => clocks.Count <= 0
                ? throw new ReplayDivergedException(
                      "the game asked for the clock more often than the recording did")
                : clocks.Dequeue(),
            null);

        Played played = new();

        // True only when the runner is handed to the caller; on every other way out, finally
        // disposes it.
        bool reached = false;

        try
        {
            foreach (TapeEntry entry in tape)
            {
                // A non-null result means playing stops here.
                ReplayResult? stopped = Play(entry, recording, flow, played);

                if (stopped is not null)
                    return new ReachedFrame(stopped, null, default, null);
                
                // Checked only after a FrameEntry, so the stop comes right after that frame is
                // drawn. Walks and WalkFrames both count from 1, so Reach(2, 1) stops after the
                // first frame of the second walk.
                if (stopAt is (int walk, long frame) &&
                    entry is FrameEntry && played.Walks == walk && played.WalkFrames == frame)
                {
                    // Set before returning, so finally leaves the runner alive; the caller
                    // releases it by disposing the ReachedFrame.
                    reached = true;

                    return new ReachedFrame(
                        played.Result(false, true, $"stopped at frame {frame} of walk " +
                                                   $"{walk}"),
                        played.Game, played.LastOutput, played.Runner);
                }
            }
        }
        catch (GameThreadException e)
        {
            // The game's own exception is the inner one. Its type and message go in the message,
            // and its full text goes in Failure.
            return new ReachedFrame(
                played.Result(
                    false, true,
                    $"the game failed at frame {played.WalkFrames} of walk " +
                    $"{played.Walks}: {e.InnerException?.GetType().Name}: " +
                    $"{e.InnerException?.Message}",
                    e.InnerException?.ToString() ?? e.ToString()),
                null, default, null);
        }
        catch (ReplayDivergedException e)
        {
            // Thrown when the clock or time-of-day queue runs dry, or when a frame comes with no
            // walk.
            return new ReachedFrame(
                played.Result(
                    false, false,
                    $"the replay differs from the recording at frame {played.WalkFrames} of " +
                    $"walk {played.Walks}: {e.Message}"),
                null, default, null);
        }
        finally
        {
            if (!reached)
                played.Runner?.Dispose();
        }

        string? notReached = !stopAt.HasValue ? null :
            $"the recording ends before frame {stopAt.Value.Item2} of walk " +
            $"{stopAt.Value.Item1}";

        // With a stop point, getting here means the frame was never found, so Same and Complete
        // are both false.
        return new ReachedFrame(
            played.Result(
                !stopAt.HasValue, !stopAt.HasValue,
                notReached ??
                (recording.Header.NotReplayable.Length > 0
                    ? "played to the end; the recording also holds a walk a " +
                      $"replay cannot start ({recording.Header.NotReplayable})"
                    : "played to the end; every checkpoint held")),
            null, default, null);
    }

    // One entry's worth of playback; null if playing should go on.
    static ReplayResult? Play(TapeEntry entry, SessionRecording recording, ProgramFlow flow,
                              Played played)
    {
        switch (entry)
        {
            // An empty Save marks a walk that cannot be started, so playing stops here.
            case WalkStartEntry start when start.Save.Length == 0:
                return played.Result(
                    false, true, "stopped at a walk the replay cannot start: " +
                                 (recording.Header.NotReplayable.Length > 0
                                     ? recording.Header.NotReplayable
                                     : "no start save"));

            case WalkStartEntry start:
                // A new walk releases the previous walk's runner.
                played.Runner?.Dispose();

                // The settings are set before the walk starts from its save, so the walk begins
                // under the recorded settings.
                flow.Settings = SettingsOf(recording, start.Settings);

                flow.StartFromSave(recording.Files[start.Save]);

                // flow.Walk is read only after StartFromSave has made it.
                played.Begin(flow.Walk, start.ShowsLoading);
                break;

            case FrameEntry frame:
                // A frame with no walk started throws ReplayDivergedException.
                played.Frame(frame.Input);
                break;

            case NoteEntry note:
                Note(note.Text, recording, flow, played);
                break;

            // Both the frame count within the walk and the running hash must match. A matching
            // checkpoint falls through and play goes on.
            case CheckpointEntry check
                when check.Frames != played.WalkFrames || check.Hash != played.Combined:

                return played.Result(
                    false, false,
                    string.Create(CultureInfo.InvariantCulture,
                        $"the replay differs from the recording at frame " +
                        $"{played.WalkFrames} of walk {played.Walks} (checkpoint at " +
                        $"{check.Frames}: recorded {check.Hash:X16}, replayed " +
                        $"{played.Combined:X16})"));
        }

        return null;
    }

    // Feeds a note the way the recorded occurrence did: settings to the flow and
    // then to the walk, and what each screen did to the walk recorded.
    static void Note(string text, SessionRecording recording, ProgramFlow flow, Played played)
    {
        // Game is null between walks, so screen and options notes arriving then are dropped.
        WalkGame? game = played.Game;

        if (text.StartsWith("settings:", StringComparison.Ordinal))
        {
            // The text after the prefix names a settings file in recording.Files.
            flow.Settings = SettingsOf(
                recording, text["settings:".Length..]);

            // The new settings also go to the live walk, not only to the flow.
            if (game is not null)
                SettingsToWalk.ApplyTo(flow.Settings, game);
        }
        else if (text == "options-closed")
        {
            game?.OptionsClosed();
        }
        else if (text is "save-screen" or "load-screen")
        {
            game?.OpenSaveLoadScreen(text == "load-screen");
        }
        else if (text == "walk-ended")
        {
            // The runner is cleared after disposal so that the next WalkStartEntry, or Go's
            // finally, does not dispose it again.
            played.Runner?.Dispose();
            played.Runner = null;

            flow.WalkEnded();
        }
    }

    /// <summary>
    /// Validation problems are dropped, and the validated settings are used as they come back.
    /// </summary>
    static GameSettings SettingsOf(SessionRecording recording, string file) =>
        GameSettingsJson.FromJson(
            Encoding.UTF8.GetString(recording.Files[file]),
            out _);

    // How far a playback has got, and the walk it is in while it is.
    sealed class Played
    {
        // The running hash's starting value.
        const ulong HashStart = 14695981039346656037ul;

        /// <summary>The walk's runner, while a walk is being played.</summary>
        public GameRunner? Runner { get; set; }

        /// <summary>The last frame output; empty before any frame.</summary>
        public FrameOutput LastOutput { get; private set; }

        /// <summary>The walk in progress; null between walks.</summary>
        public WalkGame? Game { get; private set; }

        /// <summary>The running hash over every frame of the current walk.</summary>
        public ulong Combined { get; private set; } = HashStart;

        /// <summary>The number of walks started.</summary>
        public int Walks { get; private set; }

        /// <summary>Frames played, in all and in the current walk.</summary>
        public long TotalFrames { get; private set; }

        /// <inheritdoc cref="TotalFrames"/>
        public long WalkFrames { get; private set; }

        /// <summary>
        /// Walks counts up across the recording, while WalkFrames and the hash start over. That
        /// makes checkpoints compare within one walk; TotalFrames keeps running.
        /// </summary>
        public void Begin(WalkGame game, bool showsLoading)
        {
            game.ShowsLoading = showsLoading;

            (Game, Runner) = (game, new GameRunner(new GameMain(game.Main), null, null));

            ++Walks;

            WalkFrames = 0;

            Combined = HashStart;
        }

        public void Frame(FrameInput input)
        {
            // The output is kept so Reach can return the frame it stopped on.
            FrameOutput frame = LastOutput = (Runner ?? throw new ReplayDivergedException(
                                                  "a frame with no walk")).Advance(input);

            Combined = FrameHasher.Combine(Combined, FrameHasher.Hash(in frame));

            // Counted after the frame is played, so after the first frame WalkFrames is 1.
            ++WalkFrames;
            ++TotalFrames;
        }

        // The result, as it stands: whether the whole recording was played, every
        // checkpoint having been verified up to here.
        public ReplayResult Result(bool complete, bool same, string message, string failure = "") =>
            new(same, complete, TotalFrames, Walks, Combined, message, failure);
    }
}
