using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The party the sheet books read: the members in play, their records, their creatures.
/// </summary>
public interface ISheetParty
{
    /// <summary>
    /// Gets the party size.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Gets the member index standing in the given place of the party.
    /// </summary>
    /// <param name="place">The place.</param>
    /// <returns>The member index.</returns>
    int Member(int place);

    /// <summary>
    /// Gets a value indicating whether the member is in play.
    /// </summary>
    /// <param name="member">The member index.</param>
    /// <returns><see langword="true"/> when the member is standing up.</returns>
    bool InPlay(int member);

    /// <summary>
    /// Gets a value indicating whether the member's sheet may be read.
    /// </summary>
    /// <param name="member">The member index.</param>
    /// <returns><see langword="true"/> when the member may show.</returns>
    bool CanShow(int member);

    /// <summary>
    /// Gets the member's persistent record.
    /// </summary>
    /// <param name="member">The member index.</param>
    /// <returns>The record.</returns>
    PartyMember Record(int member);

    /// <summary>
    /// Gets the member's fight creature.
    /// </summary>
    /// <param name="member">The member index.</param>
    /// <returns>The creature.</returns>
    Creature Creature(int member);

    /// <summary>
    /// Hands a finished give back to the giving member.
    /// </summary>
    /// <param name="result">The finished give.</param>
    /// <param name="receiver">The member the item went to.</param>
    /// <param name="held">The handed item.</param>
    void Gave(GiveResult result, int receiver, InventoryItem held) { }

    /// <summary>
    /// Gets a value indicating whether the party is in town.
    /// </summary>
    bool InTown => false;

    /// <summary>
    /// Gets a value indicating whether deleting a member is in the offer.
    /// </summary>
    bool DeleteOffered => false;
}
