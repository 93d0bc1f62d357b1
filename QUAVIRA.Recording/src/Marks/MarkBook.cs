namespace QUAVIRA.Recording.Marks;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The marks a report is named for and the pictures they brought with them, numbered:
/// one set of pictures and one <see cref="GlitchMark.FileName">file of the list</see>.
/// Once there are more than <see cref="Limit"/> marks the oldest ones leave, so the report
/// never names more than that.
/// </summary>
public sealed class MarkBook
{
    /// <summary>The most marks one report names.</summary>
    public const int Limit = 20;

    private readonly List<GlitchMark> _marks = [];
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// The highest number any mark has taken, not the count: marks leaving never lower it, so a
    /// number is never handed out twice.
    /// </summary>
    private int _made;

    /// <summary>The report's marks, oldest first.</summary>
    public IReadOnlyList<GlitchMark> Marks => _marks;

    /// <summary>Every picture the report's marks point at, by the name the report gives them.</summary>
    public IReadOnlyDictionary<string, byte[]> Files => _files;

    /// <summary>How many marks the report names.</summary>
    public int Count => _marks.Count;

    /// <summary>The number the next mark will take.</summary>
    public int NextNumber => _made + 1;

    /// <summary>
    /// Files a finished mark and its pictures in the set; when there are more than
    /// <see cref="Limit"/> marks the oldest leaves, its list entry and its pictures with it,
    /// so the report stops growing however often L is pressed.
    /// </summary>
    public void Add(GlitchMark mark, IReadOnlyDictionary<string, byte[]> pictures)
    {
        // A mark the caller numbered never lets the book's own sequence fall back behind it.
        _made = Math.Max(_made, mark.Number);
        _marks.Add(mark);

        foreach ((string name, byte[] contents) in pictures)
        {
            // A picture under a name already held replaces the earlier one.
            _files[name] = contents;
        }

        // Trimming runs after the new mark is in, so the newest always stays and the list ends at
        // exactly Limit.
        while (_marks.Count > Limit)
        {
            GlitchMark gone = _marks[0];
            _marks.RemoveAt(0);

            // The leaving mark's picture and all its spots' crops go with it; empty names, meaning
            // nothing was stored, are skipped.
            foreach (string name in gone.Spots.Select(s => s.Crop).Append(gone.Picture).Where(n => n.Length > 0))
            {
                _ = _files.Remove(name);
            }
        }
    }

    /// <summary>The entry name of a mark number's picture.</summary>
    public static string PictureName(int number) => $"mark-{number:D2}-picture.png";

    /// <summary>The entry name of one of a mark's spots' crops.</summary>
    public static string CropName(int number, int spot) => $"mark-{number:D2}-spot{spot}-crop.png";
}
