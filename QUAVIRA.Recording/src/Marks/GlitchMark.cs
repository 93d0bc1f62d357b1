namespace QUAVIRA.Recording.Marks;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The record written with a glitch: what the game said about itself at one press of L.
/// Everything in one pins the frame in the recordings the report carries.
/// <para>
/// Plain data, written as indented JSON next to the mark pictures.
/// </para>
/// </summary>
/// <param name="Number">1, 2, 3 and on for successive presses.</param>
/// <param name="Walk">The walk's 1-based index in the session, <c>0</c> outside one.</param>
/// <param name="Frame">The frame of that walk for which the facts and the picture were captured.</param>
public sealed record GlitchMark(
    int Number,
    int Walk,
    long Frame,
    string Hash,
    string Note,
    string Renderer,
    int WindowWidth,
    int WindowHeight,
    string Screen,
    string Camera,
    string Picture,
    IReadOnlyList<MarkSpot> Spots)
{
    /// <summary>The name the report gives the marks' own file to.</summary>
    public const string FileName = "marks.json";

    /// <summary>The list as written to <see cref="FileName"/> next to the mark pictures.</summary>
    public static byte[] ToJson(IReadOnlyList<GlitchMark> marks) => JsonSerializer.SerializeToUtf8Bytes(marks, Options);

    /// <summary>The list <see cref="ToJson"/> wrote.</summary>
    public static IReadOnlyList<GlitchMark> FromJson(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<List<GlitchMark>>(json, Options) ?? [];

    /// <summary>
    /// One options instance serves writing and reading so a list round-trips. Never writes every
    /// field, empty strings and zeros included, so each entry has the same shape. The relaxed
    /// encoder leaves characters such as &lt;, &gt; and non-ASCII text in notes and screens
    /// unescaped for a person reading the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
