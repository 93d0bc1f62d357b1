using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

// ordi.cpp:921-956 `WearReturnedWeapon`. Once a returned weapon is worn, it is readied in its hand when
// nothing hangs there and the hand is free or holds only its natural weapon; one flagged 512 is also
// hung on the model.
public static class ReturnedWeapon
{
    private const short HeldInSecondHand = 32, HangsOnModel = 512;
    private const int NaturalHand = 56, NaturalSecond = 57;
    private const int Weapon = 1;
    private const byte Readied = 1;
    /// <summary>
    /// A slot of -1 does nothing. Only weapons are readied, but the second-hand cleanup at the end
    /// runs for every kind.
    /// </summary>
    public static void Wear(PartyMember member, int mon, int kind, int slot, IReadOnlyList<ItemKind> kinds, CreatureAttachments attachments)
    {
        if (slot == -1) return;
        var source = kinds[kind];
        if (source.Category == Weapon)
        {
            int hand, second, body;
            if ((source.Flags & HeldInSecondHand) == 0) { hand = 0; second = NaturalHand; body = 14; }
            else { hand = 1; second = NaturalSecond; body = 13; }
            // Gives up when something already hangs on that body point, or when the hand readies a
            // slot other than its natural weapon.
            if (!attachments.Empty(mon, body) || (member.Ready[hand] is not -1 and var current && current != second))
                return;
            member.Ready[hand] = (short)slot;
            member.Items[slot].Flags |= Readied;
            if ((source.Flags & HangsOnModel) != 0) attachments.Hang(mon, body, kind);
        }
        // The natural second-hand weapon is unreadied once the first hand holds anything other
        // than its natural weapon.
        if (member.Ready[0] != NaturalHand && member.Ready[1] == NaturalSecond)
            member.Ready[1] = -1;
    }
}
