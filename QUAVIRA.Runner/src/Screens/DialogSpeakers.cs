/*
 * Maps speaker names to colour codes under speaker:name keys, marking members with Member and the
 * keeper with Keeper; both codes appear in Colours.
 */
using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Runner.Screens;

public static class DialogSpeakers
{
    public const string Prefix = "speaker:";

    public const string Keeper = "C29E48";
    public const string Member = "6C9EC2";

    public static void Add(IDictionary<string, string> texts, IEnumerable<string> members, string? keeper = null)
    {
        foreach (var name in members.Where(n => n.Length > 0))
            texts[Prefix + name] = Member;
        // The keeper is written last, so a keeper sharing a member's name gets the keeper colour;
        // empty names are skipped.
        if (keeper != null && keeper.Length > 0)
            texts[Prefix + keeper] = Keeper;
    }

    public static IReadOnlyList<string> Colours { get; } = new[]
        { "CDD3D4", "E0FCFF", "B59E63", "D83320", "2E7ACC", "45C732", "C7CC2D", "C29E48",
          "35C3BC", "CC2B81", "6C9EC2", "9A7B63", "959898", "515151" };
}
