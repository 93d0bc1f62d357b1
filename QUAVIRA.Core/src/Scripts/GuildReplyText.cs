namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The guildmaster's scripted reply, through `Build_Response`: the raw
/// text up to its terminator, split into messages and with its tokens
/// filled in.
/// </summary>
public static class GuildReplyText
{
    /// The reply's parse: `@` breaks the string (one message each),
    /// `$N` is the member's name, `~token~` reads a lexicon entry and
    /// puts its name (underscores for spaces) into the string, any other
    /// `$x` inserts x literally.  A closing `~` missing is a fatal trap.
    /// An unknown keyword found nothing; the body still carries its name.
    public static void Response(
        ReadOnlySpan<byte> raw, string member, Lexicon lexicon, Action<string> display, Action<int> key)
    {
        // Text ends at the first NUL; with none the whole span is used.
        int nul = raw.IndexOf((byte)0);
        string text = System.Text.Encoding.Latin1.GetString(nul < 0 ? raw : raw[..nul]);
        // Empty text displays nothing; any other text always displays at least one message, even
        // an empty one after a trailing `@`.
        if (text.Length == 0) return;

        var body = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '@':
                    display(body.ToString());
                    body.Clear();
                    break;
                case '$':
                    // A `$` as the last character adds nothing.
                    if (++i == text.Length) break;
                    if (text[i] == 'N') body.Append(member); else body.Append(text[i]);
                    break;
                case '~':
                    int close = text.IndexOf('~', i + 1);
                    if (close < 0) throw new ScriptFault("Missing ENDKEY Token '~'");
                    string name = text[(i + 1)..close].Replace('_', ' ');
                    body.Append(name);
                    // The lexicon is searched with spaces in place of underscores: `~old_well~`
                    // puts "old well" in the body and looks up "old well".
                    int index = lexicon.Find(System.Text.Encoding.Latin1.GetBytes(name));
                    if (index >= 0) key(index);
                    // The loop's increment then moves past the closing `~`.
                    i = close;  // past the closing '~'
                    break;
                default:
                    body.Append(c);
                    break;
            }
        }
        display(body.ToString());
    }

}
