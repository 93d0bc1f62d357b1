using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// One member's lexicon page. The words it holds, which of them an NPC it is linked to knows as well, the piece of the list the page
/// shows eight at a time when there are more, and what has been typed at a word.
///
/// This does not draw a page or read a pointer.
/// </summary>
public sealed class MemberLexicon
{
    private Lexicon keys;
    private ILexiconWorld world;
    private QUAVIRA.Core.Composition.PartyControls controls;

    /// <summary>No member or word.</summary>
    public const int None = -1;

    /// <summary>How many are given at once by <see cref="Lines"/>, and how far a page moves.</summary>
    public const int PageLines = 8;

    /// <summary>Redrawn at once, both of the page's panels together.</summary>
    private const int RefreshBoth = 2;

    /// <summary>The character around a key in what an NPC says.</summary>
    private const byte Tilde = (byte)'~';

    /// <summary>How a space is written inside a key.</summary>
    private const byte Underscore = (byte)'_';

    private const byte Space = (byte)' ';

    /// <summary>Nothing selected, and nothing listed or typed.</summary>
    public MemberLexicon(Lexicon keys, ILexiconWorld world, QUAVIRA.Core.Composition.PartyControls controls)
    {
        this.keys = keys;
        this.world = world;
        this.controls = controls;
        // Six of each, indexed by member number, the same six slots Linked fills.
        Selected = Enumerable.Repeat(None, 6).ToArray();
        Scroll = new int[6];
        First = new int[6];
        // One list for all members. It holds whichever member's list MakeList last built, and
        // Advance and AddToMember count on it.
        List = new List<int>();
        Typed = new List<byte>();
    }

    /// <summary>Per member: the word its page shows, or <see cref="None"/>.</summary>
    public int[] Selected { get; }

    /// <summary>Per member: a scroll value for its page.</summary>
    public int[] Scroll { get; }

    /// <summary>
    /// Per member: the position in its list of the word at the top of the page, kept by which word it is rather than where it was
    /// (<see cref="Lines"/>).
    /// </summary>
    public int[] First { get; }

    /// <summary>What is being made for a page, rebuilt rather than appended to.</summary>
    public List<int> List { get; }

    /// <summary>What has been typed at a word.</summary>
    public List<byte> Typed { get; }

    /// <summary>The level's key data (not owned here).</summary>
    public Lexicon Keys
    {
        get { return keys; }
    }

    /// <summary>The word's ID without the sign that marks it.</summary>
    public static int KeyOf(int word) => word < 0 ? -word : word;

    /// <summary>What a word is called, by its key in the lexicon.</summary>
    public byte[] Text(int word) => keys.Key(KeyOf(word));

    /// <summary>
    /// Makes the list a page shows: the member's words that an NPC someone in its row is talking with knows as well, or all its words
    /// when none are.
    /// </summary>
    public void MakeList(int member)
    {
        List<short> own = world.Record(member).Words;
        // 1 for a word of its own, 2 for one a linked NPC knows as well.
        Dictionary<int, int> marks = new Dictionary<int, int>();
        foreach (short word in own)
        {
            // Every own word gets a mark, so the lookup in the filter below always finds one.
            // Duplicate words share one mark.
            marks[KeyOf(word)] = 1;
        }

        foreach (int npc in world.ActiveNpcs)
        {
            if (!world.InUse(npc))
            {
                continue;
            }

            ScriptStrings? keywords = world.Keywords(npc);
            if (keywords is null)
            {
                continue;
            }

            // Only an NPC someone in the member's row is talking with.
            bool linked = false;
            // Includes the member itself, and stops at the first one found.
            for (int m = 0; m < world.PartyCount && !linked; m++)
            {
                int other = world.Member(m);
                linked = world.Row(other) == world.Row(member) && world.TalksWith(npc, other);
            }

            if (!linked)
            {
                continue;
            }

            for (int i = 0; i < keywords.Count; i++)
            {
                int id = keys.Find(keywords[i]);
                // A keyword missing from the lexicon, or one the member does not hold, changes
                // nothing.
                if (id != -1 && marks.ContainsKey(id))
                {
                    marks[id] = 2;
                }
            }
        }

        List.Clear();
        // Keeps the member's own order and each word's sign.
        List.AddRange(own.Where(word => marks[KeyOf(word)] == 2).Select(word => (int)word));
        if (List.Count == 0)
        {
            List.AddRange(own.Select(word => (int)word));
        }
    }

    /// <summary>
    /// The lines of the page (<see cref="MakeList"/>), <see cref="PageLines"/> of them from the top of the page, or however many are left.
    /// The word that was at the top stays at the top when the list is made again.
    /// </summary>
    public IReadOnlyList<int> Lines(int member)
    {
        // A top of 0, or one past the end, is not remembered, so the page starts from the top of
        // the new list.
        int shown = First[member] != 0 && First[member] < List.Count ? KeyOf(List[First[member]]) : None;
        MakeList(member);
        if (shown != None)
        {
            int at = List.FindIndex(w => KeyOf(w) == shown);
            // The old top word may sit elsewhere now. If it was at 8 and two shared words came in
            // before it, the page starts at 10, off a page boundary.
            First[member] = at >= 0 ? at : 0;
        }

        // Empty when the top is at or past the end. A count of 5 with a top of 8 gives -3, so
        // nothing.
        int left = List.Count - First[member], n = left < PageLines ? left : PageLines;
        return n > 0 ? List.GetRange(First[member], n) : new List<int>();
    }

    /// <summary>Moves the page by <paramref name="step"/> pages, held at the ends of the list. Whether it moved.</summary>
    public bool Advance(int member, int step)
    {
        // With 20 words, last is 2, so the furthest page starts at 16 and shows 4.
        int page = First[member] / PageLines + step, last = List.Count / PageLines;
        page = page < 0 ? 0 : page > last ? last : page;
        int before = First[member];
        First[member] = page * PageLines;
        if (before == First[member])
        {
            return false;
        }

        // Refreshes only when the page really moved.
        controls.PanelRefresh = RefreshBoth;
        return true;
    }

    /// <summary>
    /// Takes the sign off a word, in the member's own words, in those of its row and of the same player, and in the list shown.
    /// </summary>
    public void Mark(int member, int word)
    {
        PartyMember record = world.Record(member);
        for (int m = 0; m < world.PartyCount; m++)
        {
            int other = world.Member(m);
            if (world.Row(other) == world.Row(member) || world.Record(other).Player == record.Player)
            {
                List<short> words = world.Record(other).Words;
                int at = words.FindIndex(w => KeyOf(w) == KeyOf(word));
                if (at >= 0)
                {
                    // The key came from a short, so it fits back in one.
                    words[at] = (short)KeyOf(word);
                }
            }
        }

        // And in what this member is showing.
        int shown = List.FindIndex(w => KeyOf(w) == word);
        if (shown >= 0)
        {
            // Only the shown list's sign is cleared. It is not rebuilt.
            List[shown] = KeyOf(List[shown]);
        }
    }

    /// <summary>Put away when a member says what it has typed.</summary>
    public void Said(int member)
    {
        Typed.Clear();
        controls.PanelRefresh = RefreshBoth;
        Selected[member] = None;
    }

    /// <summary>Clears what was selected and typed, and puts the page back to the top when <paramref name="toTop"/> is set.</summary>
    public void Clear(int member, bool toTop)
    {
        if (toTop)
        {
            First[member] = 0;
        }

        Selected[member] = None;
        controls.PanelRefresh = RefreshBoth;
        Typed.Clear();
    }

    /// <summary>
    /// Finds the keys written between tildes in what an NPC says (underscores for spaces) and adds those the lexicon has to the linked
    /// members. A key left open at the end of the text is not taken.
    /// </summary>
    public void AddKeys(byte[]? text, int npc, int member)
    {
        if (text is null)
        {
            return;
        }

        List<int> found = new List<int>();
        // Stops at a 0 byte or the end of the array, whichever comes first.
        for (int i = 0; i < text.Length && text[i] != 0; i++)
        {
            if (text[i] != Tilde)
            {
                continue;
            }

            // Skips the opening tilde. The outer loop's i++ later skips the closing one.
            i++;
            List<byte> key = new List<byte>();
            for (; i < text.Length && text[i] != 0 && text[i] != Tilde; i++)
            {
                // "~big_tree~" is looked up as "big tree".
                key.Add(text[i] == Underscore ? Space : text[i]);
            }

            int id = keys.Find(new ReadOnlySpan<byte>(key.ToArray()));
            if (id != -1)
            {
                found.Add(id);
            }

            if (i >= text.Length || text[i] == 0)
            {
                // Never closed, so it is not a key.
                if (found.Count > 0 && id != -1)
                {
                    found.RemoveAt(found.Count - 1);
                }

                break;
            }
        }

        if (found.Count > 0)
        {
            AddToLinked(npc, member, found);
        }
    }

    /// <summary>Adds what was found to each of this player's members that is linked to the NPC (<see cref="Linked(int,int)"/>).</summary>
    public void AddToLinked(int npc, int member, IReadOnlyList<int> found)
    {
        bool[] linked = Linked(npc, member);
        for (int m = 0; m < world.PartyCount; m++)
        {
            int other = world.Member(m);
            // Only the local player's members get words. The array is indexed by member number, so
            // numbers must be below 6.
            if (world.Record(other).Player == world.LocalPlayer && linked[other])
            {
                AddToMember(other, found);
            }
        }
    }

    /// <summary>
    /// The members linked to the NPC: the one asking, the members of a row whose leader is the one asking or talks with the NPC, the
    /// members of the asking one's row, and every member of a row in which one talks with the NPC. Only the one asking when the NPC has
    /// no keywords.
    /// </summary>
    public bool[] Linked(int npc, int member)
    {
        bool[] linked = new bool[6];
        if (member != None)
        {
            linked[member] = true;
        }

        if (npc < 0 || world.Keywords(npc) is null)
        {
            return linked;
        }

        for (int m = 0; m < world.PartyCount; m++)
        {
            int other = world.Member(m);
            int leader = world.RowLeader(world.Row(other));
            // A member with no row leader match is still caught below when it talks with the NPC
            // itself.
            if (member == leader || world.TalksWith(npc, leader) || (member != None && world.Row(member) == world.Row(other)))
            {
                linked[other] = true;
            }

            if (world.TalksWith(npc, other))
            {
                linked[other] = true;
                for (int i = 0; i < world.PartyCount; i++)
                {
                    if (world.Row(world.Member(i)) == world.Row(other))
                    {
                        linked[world.Member(i)] = true;
                    }
                }
            }
        }

        return linked;
    }

    /// <summary>
    /// Adds what was found to the member's own words, with the sign, unless it has the word already or holds 720; and when the member
    /// is steered and on its lexicon page, clears the panel and moves the page to the end of the list if a word was added.
    /// </summary>
    public void AddToMember(int member, IReadOnlyList<int> found)
    {
        List<short> words = world.Record(member).Words;
        bool added = false;
        foreach (int key in found)
        {
            if (!words.Any(w => KeyOf(w) == key) && words.Count < 720)
            {
                // Negative until it is marked.
                words.Add((short)-KeyOf(key));
                added = true;
            }
        }

        if (controls.Modes[member] == 33 && member == world.Steered)
        {
            controls.PanelClear = 1;
            if (added)
            {
                // Counts the list last built and rounds down to a page start, so 19 words give 16.
                First[member] = List.Count / PageLines * PageLines;
            }
        }
    }

    /// <summary>
    /// The key in the lexicon that what was typed holds. With no NPC, the first that matches; with one, the matching key the NPC knows
    /// that has the most words, and -1 if there is none.
    /// </summary>
    public int FindTyped(int npc, IReadOnlyList<byte> typed)
    {
        // Anything but a letter, digit or apostrophe becomes a space.
        byte[] sought = typed.Select(c => char.IsAsciiLetterOrDigit((char)c) || c == '\'' ? c : (byte)' ').ToArray();

        List<int> matching = new List<int>();
        for (int i = 0; i < keys.Count; i++)
        {
            // A key matches when it appears anywhere in what was typed, whatever the case, with
            // both cut to 255 bytes. "the old mill" matches both "mill" and "old mill".
            if (Contains(sought, keys.Key(i)))
            {
                matching.Add(i);
            }
        }

        if (matching.Count == 0)
        {
            return -1;
        }

        if (npc == None)
        {
            // The first in lexicon order, whether or not anyone knows it.
            return matching[0];
        }

        // The longest of the ones the NPC knows; none, when it knows none of them.
        int answer = None, mostWords = 0;
        foreach (int i in matching)
        {
            if (Answers(npc, keys.Key(i)))
            {
                int count = WordCount(keys.Key(i));
                // Strictly more, so on a tie the earlier key wins, and a key with no words is
                // never chosen. "old mill" (2) beats "mill" (1).
                if (count > mostWords)
                {
                    mostWords = count;
                    answer = i;
                }
            }
        }

        return answer;
    }

    /// <summary>Whether an NPC in use has a keyword that is the key, whatever the case.</summary>
    private bool Answers(int npc, byte[] key)
    {
        if (!this.world.InUse(npc) || this.world.Keywords(npc) is not { } keywords)
        {
            return false;
        }

        for (int i = 0; i < keywords.Count; i++)
        {
            if (SameIgnoringCase(keywords[i], key))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SameIgnoringCase(byte[] a, byte[] b) => a.Length == b.Length && a.Select(Upper).SequenceEqual(b.Select(Upper));

    private static bool Contains(byte[] text, byte[] key)
    {
        byte[] area = text.Take(255).Select(Upper).ToArray(), word = key.Take(255).Select(Upper).ToArray();
        return area.AsSpan().IndexOf(word) >= 0;
    }

    /// <summary>How many words a key is, which is how the longest of the matching keys is chosen.</summary>
    private static int WordCount(byte[] key)
    {
        int count = 0;
        bool inWord = false;
        foreach (byte c in key)
        {
            if (c == ' ')
            {
                inWord = false;
            }
            else if (!inWord)
            {
                inWord = true;
                count++;
            }
        }

        return count;
    }

    /// <summary>An ASCII letter to upper case, anything else as it is.</summary>
    private static byte Upper(byte c) => c is >= (byte)'a' and <= (byte)'z' ? (byte)(c - 32) : c;
}
