using System.Text;
using QUAVIRA.Core.Speech;

namespace QUAVIRA.Content.Sound;

/// <summary>
/// The speech content's own bytes: the folders a speech paths file names and the
/// playing time of a wave file a script's narration names.
/// </summary>
public static class SpeechFiles
{
    private const int MsPerSecond = 1000;

    /// <summary>The music folder a speech paths file may override (<c>SPEECH.PTH</c>'s MUSIC line).</summary>
    public const string DefaultMusicFolder = "MUSIC/";

    /// <summary>A wave file's narration playback time in milliseconds.</summary>
    /// <param name="wave">The whole file.</param>
    public static int PlayMs(ReadOnlySpan<byte> wave)
    {
        (WaveFormat format, _, int dataSize) = WaveFile.Header(wave);
        // A zero byte rate gives 0 instead of dividing by zero. For example, 88200 data bytes at
        // 44100 bytes a second gives 2000 ms.
        return format.AverageBytesPerSecond == 0
            ? 0
            : (int)((long)dataSize * MsPerSecond / format.AverageBytesPerSecond);
    }

    /// <summary>The folders of a speech paths file's NARRATOR and SPEECH lines; defaults for either absent.</summary>
    public static SpeechFolders Folders(ReadOnlySpan<byte> pathsFile)
    {
        // A kind with no line keeps its default folder.
        Dictionary<string, string> lines = Paths(pathsFile);
        return new SpeechFolders(
            lines.GetValueOrDefault("NARRATOR", SpeechFolders.Default.Narrator),
            lines.GetValueOrDefault("SPEECH", SpeechFolders.Default.Speech));
    }

    /// <summary>The music folder of a speech paths file, the default where it has no MUSIC line.</summary>
    public static string MusicFolder(ReadOnlySpan<byte> pathsFile) =>
        Paths(pathsFile).GetValueOrDefault("MUSIC", DefaultMusicFolder);

    /// <summary>
    /// The folder lines of a paths file: a kind, a space, a path, backslashes read
    /// as slashes, a trailing slash added where missing, kinds upper-cased.
    /// </summary>
    private static Dictionary<string, string> Paths(ReadOnlySpan<byte> pathsFile)
    {
        Dictionary<string, string> result = [];
        // Trim removes the carriage return of CRLF lines, since only '\n' splits.
        foreach (string line in Encoding.Latin1.GetString(pathsFile).Split('\n'))
        {
            string trimmed = line.Trim();
            int space = trimmed.IndexOf(' ');
            // After trimming, a line without a space, including an empty line, is skipped.
            if (space > 0)
            {
                // For example, "SPEECH  data\speech" gives "data/speech/".
                string folder = trimmed[(space + 1)..].Trim().Replace('\\', '/');
                // Kinds are upper-cased so lookups ignore case. A later line of the same kind
                // replaces an earlier one.
                result[trimmed[..space].ToUpperInvariant()] = folder.EndsWith('/') ? folder : folder + '/';
            }
        }

        return result;
    }
}
