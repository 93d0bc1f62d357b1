namespace QUAVIRA.Recording.Marks;

using System.Globalization;
using QUAVIRA.Runner.Assets;

/// <summary>
/// Replaying the report's own marks: the frame each mark's picture was captured for,
/// reached and checked against the mark's hash.
/// </summary>
public static class MarkReplay
{
    /// <summary>
    /// One mark's frame, reached in the recording and checked against the mark's hash: if
    /// they differ the frame was reached but the game there is not the marked one.
    /// </summary>
    /// <param name="number">The mark's number, the report's first mark at 1.</param>
    public static Reached Run(SessionRecording recording, IReadOnlyList<GlitchMark> marks, IGameFiles files, int number)
    {
        // Marks are found by Number, not position, since trimmed marks leave gaps; the error lists
        // the numbers still held.
        GlitchMark mark = marks.FirstOrDefault(m => m.Number == number)
            ?? throw new ArgumentException($"the report holds no mark {number} (it holds {string.Join(", ", marks.Select(m => m.Number))})");

        ReachedFrame reached = ReportReplay.Reach(recording, files, mark.Walk, mark.Frame);
        if (!reached.Reached)
        {
            // A walk of 0 means the mark was made outside any walk, so no recorded frame can match
            // it.
            return new(reached, mark, false, mark.Walk == 0
                ? $"mark {number} was made outside a walk ({mark.Screen}); the recording holds no frame of it: read its screen, picture and element facts in the report"
                : reached.Result.Message);
        }

        // Uppercase, zero-padded to 16 digits, and compared ordinally, so the mark's hash must
        // have been written in the same form.
        string hash = reached.Result.Hash.ToString("X16", CultureInfo.InvariantCulture);
        bool sameGame = hash == mark.Hash;

        // The result owns the reached frame; disposing it disposes the frame.
        return new(
            reached,
            mark,
            sameGame,
            sameGame
                ? $"mark {number}: frame {mark.Frame} of walk {mark.Walk} reached; the game is the marked one (hash {hash})"
                : $"mark {number}: frame {mark.Frame} of walk {mark.Walk} reached, but its hash {hash} is not the mark's {mark.Hash}");
    }

    /// <param name="Frame">What reaching the mark's frame gave.</param>
    /// <param name="Mark">The mark replayed.</param>
    /// <param name="SameGame">The reached frame's hash is the mark's.</param>
    /// <param name="Message">
    /// What came of the replay: why the frame was not reached, or whether its hash matched
    /// the mark's.
    /// </param>
    public sealed record Reached(ReachedFrame Frame, GlitchMark Mark, bool SameGame, string Message) : IDisposable
    {
        /// <inheritdoc/>
        public void Dispose() => Frame.Dispose();
    }
}
