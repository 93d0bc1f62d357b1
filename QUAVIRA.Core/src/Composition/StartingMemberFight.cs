/*
 * Adds party-member state to a fighter snapshot: Restore applies the fighter first, then member
 * fields and afflictions, and calls FillRecord last.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

public sealed record StartingMemberFight(
    StartingFighter Fighter,
    short HitPoints,
    short LifeState,
    IReadOnlyList<int> Afflictions,
    Action<PartyMember> FillRecord)
{
    public void Restore(Creature c, PartyMember record)
    {
        Fighter.Restore(c);
        c.MemberHitPoints = HitPoints;
        // LifeState is stored on the record's Petrified field, not on the creature.
        record.Petrified = LifeState;

        for (var i = 0; i < c.MemberAfflictions.Length; i++)
        {
            c.MemberAfflictions[i] = Afflictions[i];
        }

        FillRecord(record);
    }
}
