/*
 * Stores a dialog as flat string entries and reads it back: a window command, a message count and
 * one indexed entry per message. Town writes the current building's talk if there is one, else the
 * guide's, else nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QUAVIRA.Runner.Screens;

public static class DialogMessages
{
    public const string Window = "dialog.window";
    public const string Count = "dialog.messages";
    public const string Message = "dialog.message.";

    public static void Add(IDictionary<string, string> texts, string command, IReadOnlyList<string> messages)
    {
        texts[Window] = command;
        texts[Count] = messages.Count.ToString(CultureInfo.InvariantCulture);
        for (var i = 0; i < messages.Count; i++)
            texts[Message + i.ToString(CultureInfo.InvariantCulture)] = messages[i];
    }

    public static void Town(IDictionary<string, string> texts, TownGame home)
    {
        if (home.Building is { } building)
        {
            Add(texts, ScreenCommandNames.Of(QUAVIRA.HostApi.ScreenKind.Building, 0),
                TownDialogLines.Messages(building.Talk, building.Dialog, home.Content.DialogFont));
            return;
        }
        if (home.Guide is { } guide)
            Add(texts, "DialogLine",
                TownDialogLines.Messages(guide.Talk, guide.Dialog, home.Content.DialogFont));
    }

    public static IReadOnlyList<string> Of(Func<string, string> text)
    {
        // A missing or non-numeric count reads back as no messages. Only indexes below the count
        // are read, so leftover entries from a longer earlier dialog are ignored.
        if (!int.TryParse(text(Count), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
            return Array.Empty<string>();
        var messages = new List<string>();
        messages.AddRange(Enumerable.Range(0, count)
            .Select(i => text(Message + i.ToString(CultureInfo.InvariantCulture))));
        return messages;
    }
}
