using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace QUAVIRA.Core.Scripts;

// Bubble text pieces.  The `$N` splice into a fresh word, the reply word's upper-cased name, and the trailing
// three dots unless it already ends in a stop, a query, or an exclamation mark.
public static class NpcReplyText
{
    // The colour codes that open a speaker's name and the text after it.
    public const byte NameColour = 10, AnswerColour = 1;

    /// <summary>Splits a script's text at each '@' into bubbles, each opened by the npc's name; `$N` becomes the member's name.</summary>
    public static void Response(byte[] npc, byte[] member, byte[] script, Action<byte[]> display)
    {
        var raw = UntilZero(script);
        // A script that is empty or begins with a zero displays nothing.
        if (raw.IsEmpty) return;
        // Every bubble begins with the same bytes: code 7, the npc name up to its first zero, ":
        // ", then code 1.
        byte[] opening = [7, .. UntilZero(npc), .. Separator, 1];
        var piece = new List<byte>(opening);
        for (int i = 0; i < raw.Length; i++)
        {
            byte b = raw[i];
            if (b == '$')
            {
                // A '$' as the last byte is dropped; '$' before anything but 'N' yields that byte,
                // so "$@" gives a literal '@'.
                if (++i == raw.Length) break;
                if (raw[i] == 'N') piece.AddRange(UntilZero(member));
                else piece.Add(raw[i]);
            }
            else if (b == '@')
            {
                // A trailing '@' leaves the final bubble holding only the opening.
                display(piece.ToArray());
                piece.Clear();
                piece.AddRange(opening);
            }
            else piece.Add(b);
        }
        display(piece.ToArray());
    }

    static ReadOnlySpan<byte> Separator => ": "u8;
    static ReadOnlySpan<byte> Trailing => "..."u8;

    /// <summary>The upper-cased name, ": ", then the decoded answer, ending in "..." unless it already ends in a stop.</summary>
    public static byte[] Reply(byte[] name, byte[] answer)
    {
        var text = new List<byte>(name.Length + answer.Length + 8);
        Colour(text, NameColour);
        text.AddRange(UntilZero(name));
        text.AddRange(Separator);
        Colour(text, AnswerColour);
        var n = text.ToArray();
        // Only the name part, past its colour byte, is capitalised; the answer added after it keeps its case.
        UpperCaseName(n.AsSpan(1));
        var tail = Decode(answer, name);
        int count = n.Length + tail.Length;
        var built = new List<byte>(count);
        // SetCount gives the list its full length so the span can be written straight into it.
        CollectionsMarshal.SetCount(built, count);
        var span = CollectionsMarshal.AsSpan(built);
        int at = 0;
        new ReadOnlySpan<byte>(n).CopyTo(span.Slice(at, n.Length)); at += n.Length;
        new ReadOnlySpan<byte>(tail).CopyTo(span.Slice(at, tail.Length)); at += tail.Length;
        text = built;
        bool ends = text.Count > 0;
        // ends means the text still needs "...": "Hello" becomes "Hello...", while "Hello!" stays
        // as it is.
        if (ends) { var b = text[^1]; ends = b is not ((byte)'.' or (byte)'?' or (byte)'!'); }
        if (ends) text.AddRange(Trailing);
        return text.ToArray();
    }

    /// <summary>The name, ": ", then the text, each opened by its colour code.</summary>
    public static byte[] Said(byte[] name, byte[] text)
    {
        var word = new List<byte>(name.Length + text.Length + 4);
        Colour(word, NameColour);
        word.AddRange(UntilZero(name));
        word.AddRange(Separator);
        Colour(word, AnswerColour);
        word.AddRange(UntilZero(text));
        return word.ToArray();
    }

    public static byte[] Decode(byte[] text, byte[] name)
    {
        var tail = new List<byte>(text.Length);
        // Decoding stops at the first zero, and a "$" followed by a zero ends it too; '@' is not
        // split here.
        for (int i = 0; i < text.Length && text[i] != 0; i++)
        {
            byte b = text[i];
            if (b == '$')
            {
                if (++i >= text.Length) break;
                if (text[i] == 'N') tail.AddRange(UntilZero(name));
                else if (text[i] == 0) break;
                else tail.Add(text[i]);
            }
            else tail.Add(b);
        }
        return tail.ToArray();
    }

    /// <summary>Capitalises the first letter of each word before the first zero, in place; anything but a letter or an apostrophe starts a new word.</summary>
    public static void UpperCaseName(Span<byte> text)
    {
        int n = text.IndexOf((byte)0);
        if (n < 0) n = text.Length;
        bool word = true;
        for (int i = 0; i < n; i++)
        {
            byte b = text[i];
            if (word)
            {
                word = false;
                // Subtracting 32 turns an ASCII lower-case letter into its capital.
                if (b is >= (byte)'a' and <= (byte)'z') text[i] = (byte)(b - 32);
            }
            else
            {
                // An apostrophe keeps the word going, so "o'neil" becomes "O'neil".
                bool letter = b is (>= (byte)'a' and <= (byte)'z') or (>= (byte)'A' and <= (byte)'Z') or (byte)'\'';
                if (!letter) word = true;
            }
        }
    }

    static void Colour(List<byte> text, byte colour) => text.Add(colour);

    static ReadOnlySpan<byte> UntilZero(byte[] s)
    {
        int n = Array.IndexOf(s, (byte)0);
        // With no zero, the whole array is used.
        return (n < 0 ? s : s.AsSpan(0, n));
    }
}
