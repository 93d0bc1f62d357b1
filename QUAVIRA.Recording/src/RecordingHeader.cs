using System.Text.Json.Serialization;

namespace QUAVIRA.Recording;

/// <summary>
/// What a recording says about itself: the format, the program that made it,
/// and how much of the session it holds.
/// </summary>
public sealed record RecordingHeader
{
    /// <summary>The format this program writes. A recording that says anything
    /// else cannot be read here.</summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// When recording.json has no format field, deserializing leaves this initializer's value, so
    /// the recording reads as the current format.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; init; } = CurrentFormat;
    /// <summary>
    /// These empty defaults keep the strings non-null when their fields are absent.
    /// </summary>
    [JsonPropertyName("program")] public string Program { get; init; } = "";
    [JsonPropertyName("commit")] public string Commit { get; init; } = "";
    /// <summary>Every frame since the program started.</summary>
    [JsonPropertyName("frames")] public long Frames { get; init; }
    /// <summary>The number of walks the session started.</summary>
    [JsonPropertyName("walks")] public int Walks { get; init; }
    /// <summary>Whether the tape reached its limit or a file was left out.</summary>
    [JsonPropertyName("cut")] public bool Cut { get; init; }
    /// <summary>Why the recording cannot be replayed from its start; empty when it can.</summary>
    [JsonPropertyName("notReplayable")] public string NotReplayable { get; init; } = "";
}
