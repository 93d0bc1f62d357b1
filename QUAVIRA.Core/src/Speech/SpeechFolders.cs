#nullable enable
namespace QUAVIRA.Core.Speech;

/// <summary>
/// The two folders speech files are looked up in: the narrator's and the
/// other speech's.
/// </summary>
public sealed record SpeechFolders(string Narrator, string Speech)
{
    /// <summary>
    /// The default folders; both name the same directory.
    /// </summary>
    public static SpeechFolders Default { get; } = new(Narrator: "SPEECH/", Speech: "SPEECH/");
}
