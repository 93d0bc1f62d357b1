using QUAVIRA.Core.Speech;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// Speech's own voice files, offered to a session as facts: the folders to look in,
/// whether a file is present, and how long it plays.
/// </summary>
public sealed record SpeechFileFacts(
    SpeechFolders Folders,
    Func<string, bool> Exists,
    Func<string, int> PlayMs)
{
    /// <summary>No facts: no file is present and none plays.</summary>
    public static SpeechFileFacts None { get; } = new(
        SpeechFolders.Default,
        _ => false,
        _ => 0);
}
