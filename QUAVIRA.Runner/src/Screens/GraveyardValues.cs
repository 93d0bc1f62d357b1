/*
 * Builds graveyard panel values. Each command 1 element gets the portrait and upper-cased name of
 * the grave at its argument, keyed by Grave and the element's corner.
 */
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Runner.Walk;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Screens;

internal static class GraveyardValues
{
    public static PanelValues Of(Graveyard graves)
    {
        var texts = new Dictionary<string, string>();
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        foreach (var e in graves.Layout.Elements.Where(e => e.Command == 1))
        {
            var key = $"{"Grave"}@{e.Area.Left},{e.Area.Top}";
            pictures[key + ".portrait"] = new[] { new PanelPicture("dead", graves.Graves[e.Argument].Portrait) };
            // Odd grave numbers put the name below the portrait, even ones above.
            texts[key + (e.Argument % 2 != 0 ? ".name.below" : ".name.above")] = graves.Graves[e.Argument].Name.ToUpperInvariant();
        }
        return new PanelValues { Texts = texts, Pictures = pictures };
    }
}
