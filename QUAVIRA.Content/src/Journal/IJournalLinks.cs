namespace QUAVIRA.Content.Journal;

/// <summary>Maintains the per-character journal-ring links the game keeps
/// next to its journal rows: each row carries a member id and a ring key,
/// and that character's ring is threaded through <see cref="LinkLast"/>.</summary>
public interface IJournalLinks
{
    /// <summary>Links row <paramref name="key"/> (with its <paramref
    /// name="next"/> pointer) into <paramref name="member"/>'s ring as its
    /// last entry.</summary>
    void LinkLast(int member, int key, int next);

    /// <summary>Settles <paramref name="member"/>'s pending (batched) ring
    /// updates.</summary>
    void Flush(int member);
}
