/*
 * Sets a member's trait bit: trait 37 sets bit 5 of word 1.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Composition;

public static class PartyTraits
{
    public static void Give(PartyMember member, int trait)
    {
        member.TraitWords[trait >>> 5] |= 1u << (trait & 31);
    }
}
