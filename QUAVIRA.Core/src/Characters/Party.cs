using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Characters;

/// <summary>Seventeen status words shared by the affliction and mana views.</summary>
public sealed class MemberStatusWords
{
    /// <summary>Number of affliction words.</summary>
    public const int AfflictionCount = 16;

    /// <summary>Number of school mana words.</summary>
    public const int ManaCount = 6;

    /// <summary>Offset of the first school word.</summary>
    public const int FirstManaWord = 14;

    /// <summary>
    /// One array backs both views. The six school halves sit in words 14 to 16, so words 14 and 15
    /// are both the last two affliction words and the first four school halves, and a write through
    /// either view changes the other.
    /// </summary>
    private readonly int[] _words = new int[17];

    public MemberStatusWords()
    {
        // Both views take this same array rather than a copy, which is what keeps them in step.
        Afflictions = new AfflictionWords(_words);
        Mana = new ManaWords(_words);
    }

    /// <summary>Afflictions.</summary>
    public AfflictionWords Afflictions { get; }

    /// <summary>Mana.</summary>
    public ManaWords Mana { get; }
}

/// <summary>The sixteen affliction words.</summary>
public sealed class AfflictionWords
{
    private readonly int[] _words;

    internal AfflictionWords(int[] words) => _words = words;

    /// <summary>Standalone test use.</summary>
    public AfflictionWords() : this(new int[MemberStatusWords.AfflictionCount])
    {
    }

    /// <summary>Word count.</summary>
    public int Length => MemberStatusWords.AfflictionCount;

    /// <summary>By kind.</summary>
    public ref int this[Creatures.Affliction kind] => ref this[(int)kind];

    /// <summary>By index. Wild indices throw.</summary>
    public ref int this[int kind] => ref _words[Checked(kind)];

    /// <summary>By unsigned index. Values past int range become wild.</summary>
    public ref int this[uint kind] => ref this[kind <= int.MaxValue ? (int)kind : -1];

    /// <summary>The per-member reset clears all sixteen.</summary>
    public void Clear(int count = MemberStatusWords.AfflictionCount) =>
        Array.Clear(_words, 0, Checked(count - 1) + 1);

    /// <summary>Live words.</summary>
    public ReadOnlySpan<int> AsSpan() => _words.AsSpan(0, MemberStatusWords.AfflictionCount);

    private static int Checked(int kind)
    {
        // The unsigned cast turns any negative index into a large value, so one comparison rejects
        // both ends.
        if ((uint)kind >= MemberStatusWords.AfflictionCount) throw new IndexOutOfRangeException($"affliction {kind}");
        return kind;
    }
}

/// <summary>Six school halves, packed two to a word.</summary>
public sealed class ManaWords
{
    private readonly int[] _words;

    internal ManaWords(int[] words) => _words = words;

    /// <summary>Word count.</summary>
    public int Length => MemberStatusWords.ManaCount;

    /// <summary>The school's 16-bit half.</summary>
    public short this[int school]
    {
        // The arithmetic shift and the cast to short keep the sign. For example, 0xFFFF in the
        // high half reads back as -1.
        get => (short)(_words[Word(school)] >> Shift(school));
        set
        {
            var i = Word(school);
            var s = Shift(school);
            // Casting to ushort stops a negative value from sign-extending into the other school's
            // half. For example, school 3 uses word 15 with shift 16.
            _words[i] = _words[i] & ~(0xFFFF << s) | ((ushort)value << s);
        }
    }

    /// <summary>By unsigned index.</summary>
    public short this[uint school]
    {
        // Indices past int.MaxValue map to -1, so Word throws for them instead of wrapping.
        get => this[school <= int.MaxValue ? (int)school : -1];
        set => this[school <= int.MaxValue ? (int)school : -1] = value;
    }

    private static int Word(int school)
    {
        if ((uint)school >= MemberStatusWords.ManaCount) throw new IndexOutOfRangeException($"school {school}");
        // Two schools share a word: schools 0 and 1 use word 14, 2 and 3 use word 15, and 4 and 5
        // use word 16.
        return MemberStatusWords.FirstManaWord + school / 2;
    }

    private static int Shift(int school) => (school & 1) * 16;
}
