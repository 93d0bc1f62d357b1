/*
 * Reads MONSOUND.DAT as ASCII lines: the first line starting with a digit gives the declared
 * count, and each later line that ParseEntry accepts becomes an entry until one has a negative id.
 */
using System.Text;

namespace QUAVIRA.Content.Records;

/// <summary>One line of MONSOUND.DAT.</summary>
public sealed record SoundEntry(int Id, string Name, bool Resident);

/// <summary>The monster sound handle names.</summary>
public sealed record SoundList(int DeclaredCount, IReadOnlyList<SoundEntry> Entries)
{
    /// <summary>
    /// Parses MONSOUND.DAT: the declared count, then one "id, "name" , flag" per
    /// declaration, ended by the sentinel line -1.
    /// </summary>
    public static SoundList Parse(ReadOnlyMemory<byte> file)
    {
        int? declared = null;
        var entries = new List<SoundEntry>();
        // Splitting on '\n' alone leaves any '\r', which the Trim below removes.
        foreach (string raw in Encoding.ASCII.GetString(file.Span).Split('\n'))
        {
            string line = raw.Trim();
            if (declared is null)
            {
                // The declared count precedes the entries.
                if (line.Length > 0 && char.IsAsciiDigit(line[0]))
                    declared = ReadNumber(line, out _);
                continue;
            }

            var entry = ParseEntry(line);
            // Lines not in entry form are skipped, not reported.
            if (entry is null) continue;
            // A negative id ends the list.
            if (entry.Id < 0) break;
            entries.Add(entry);
        }

        // The count is kept as read, not compared with the number of entries.
        return declared is { } count
            ? new SoundList(count, entries)
            : throw new ContentFormatException("MONSOUND.DAT: no declared count");
    }

    private static SoundEntry? ParseEntry(string line)
    {
        if (line.Length == 0 || (!char.IsAsciiDigit(line[0]) && line[0] != '-')) return null;
        int id = ReadNumber(line, out int end);
        string rest = line[end..].TrimStart();
        if (!rest.StartsWith(',')) return null;
        rest = rest[1..].TrimStart();
        if (rest.Length < 1 || rest[0] != '"') return null;

        int closing = rest.IndexOf('"', 1);
        if (closing < 0) return null;
        string name = rest[1..closing];

        string tail = rest[(closing + 1)..].TrimStart();
        // For 3, "growl" , R this gives name growl and resident true; any flag starting with R
        // counts, and no flag gives false.
        bool resident = tail.StartsWith(',') && tail[1..].TrimStart().StartsWith('R');
        return new SoundEntry(id, name, resident);
    }

    private static int ReadNumber(string text, out int end)
    {
        int start = 0;
        // A leading minus is taken into the number, so the sentinel -1 reads as -1 with end at 2.
        end = text.StartsWith('-') ? 1 : 0;
        while (end < text.Length && char.IsAsciiDigit(text[end])) end++;
        return int.Parse(text[start..end]);
    }
}
