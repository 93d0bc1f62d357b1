using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// Creature sound picking and the member wound sound.
/// </summary>
public static class CreatureSounds
{
    /// <summary>
    /// The creature branch of membersound: pick a sound of a class from the
    /// voice record's per-kind sound groups — a random index below the
    /// group's count, then the number at that index — or return 0 when the
    /// creature has no voice, the kind is negative or out of range, or the
    /// group is empty.
    /// </summary>
    public static int Pick(Creature creature, int kind, GameRandom random)
    {
        WalkVoice? voice = creature.Voice;
        // Count is checked here, not Numbers.Count; a mismatch between the two is caught below.
        if (voice == null || kind < 0 || kind >= voice.Kinds.Count
            || voice.Kinds[kind].Count == 0)
        {
            return 0;
        }

        VoiceSounds group = voice.Kinds[kind];
        int index = random.Next(group.Count);
        // This throws instead of indexing past the list when the group's count exceeds its stored
        // numbers.
        if (index >= group.Numbers.Count)
        {
            throw new InvalidOperationException(
                $"sound kind {kind} counts {group.Count} sounds, the record holds {group.Numbers.Count}");
        }

        return group.Numbers[index];
    }

    /// <summary>
    /// The sndMemberSound body: pick a number of the class and play it
    /// unless the pick failed.
    /// </summary>
    public static void Play(int creature, int kind, Func<int, int, int> pick, Action<int, int> play)
    {
        int number = pick(creature, kind);
        // Zero means the pick failed, so a sound numbered 0 can never play.
        if (number != 0)
        {
            play(number, creature);
        }
    }

    /// <summary>
    /// memwound: a hurt member picks one of 660+3*sex .. 662+3*sex on a
    /// pass of a 1-in-2 roll; otherwise folk of race &lt; 5 use
    /// 630+4*race+2*sex, others 640+2*race, plus one when hurt.
    /// </summary>
    public static int MemberWound(PartyMember member, bool hurt, GameRandom random)
    {
        if (hurt && random.Next(2) == 0)
        {
            // A hurt member of sex 1 gets 663, 664 or 665.
            return 660 + 3 * member.Sex + random.Next(3);
        }

        // Race 2 and sex 1 give 640. Race 6 gives 652 regardless of sex. A hurt member adds one.
        int sound = member.Race < 5 ? 630 + 4 * member.Race + 2 * member.Sex : 640 + 2 * member.Race;
        return hurt ? sound + 1 : sound;
    }
}
