using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
///   Removes creatures, the port of Monster::Remove and Monster::RemoveModel — the part of them
///   that walks the world and the tables, with everything naming an object or a model outside
///   the bundle behind a seam. Only the member slots are ever removed whole.
/// </summary>
public sealed class MonsterRemoval
{
    private readonly CreatureTable _table;

    private readonly ModelTable _models;

    private readonly int[] _playerReview;

    private readonly IMonsterRemovalSeams _seams;

    /// <summary>
    ///   The member slots at the start of the creature table.
    /// </summary>
    private const int MemberCount = 6;

    public MonsterRemoval(CreatureTable table, ModelTable models, int[] playerReview, IMonsterRemovalSeams seams)
    {
        _table = table;
        _models = models;
        _playerReview = playerReview;
        _seams = seams;
    }

    /// <summary>
    ///   Monster::Remove. Members keep their slot: the enchantments and party talk are dropped,
    ///   the record and the object are cleared and the model freed, and the target goes when it
    ///   was this member.
    /// </summary>
    public void RemoveMember(int member, bool multiPlayer, bool controller)
    {
        // Only the six member slots are removed here; any higher index returns before anything is
        // touched.
        if (member >= MemberCount)
        {
            return;
        }

        _seams.RemoveAllEnchantments(member);
        _seams.FreePartyTalk(member);
        _playerReview[member] = 0;
        // Dismounting reads the record's Riding, so it runs before the record is cleared below.
        DismountFromMount(member, multiPlayer, controller);
        Creature record = _table[member];
        WorldObject? obj = _seams.ObjectOf(member);
        if (obj != null)
        {
            // Detaching still needs the record's position, which is why the record is cleared only
            // after the object and model are gone.
            CreatureClearing.Detach(_seams, member, obj, record.Position);
            _seams.FreeObject(member);
        }

        FreeMemberModel(member);

        record.InUse = 0;
        record.HasTemplate = false;
        record.Type = null;
        // The target is compared as a creature reference, so only a target naming this member's
        // slot is cleared.
        if (_seams.Target == ObjectRef.Creature(member).Value)
        {
            _seams.ClearTarget();
        }
    }

    /// <summary>
    ///   Monster::RemoveModel: dismounts a mounted rider, detaches the creature's object and, for
    ///   a member, frees its model, without clearing the record.
    /// </summary>
    public void RemoveModel(int mon, bool multiPlayer, bool controller)
    {
        DismountFromMount(mon, multiPlayer, controller);
        WorldObject? obj = _seams.ObjectOf(mon);
        if (obj != null)
        {
            CreatureClearing.Detach(_seams, mon, obj, _table[mon].Position);
        }

        // A non-member loses its object here but keeps its model slot.
        if (mon < MemberCount)
        {
            FreeMemberModel(mon);
        }
    }

    private void DismountFromMount(int mon, bool multiPlayer, bool controller)
    {
        // A rider is dismounted only in single play or on the controller; Riding of -1 means not
        // mounted.
        if ((!multiPlayer || controller) && _table[mon].Riding != -1)
        {
            _seams.DismountRider(mon, _table[mon].Riding);
        }
    }

    private void FreeMemberModel(int member)
    {
        int slot = ModelTable.MemberSlot(member);
        if (_models[slot] != 0u)
        {
            _seams.FreeModel(_models[slot]);
        }

        // The slot is zeroed even when it held nothing, so a second removal never frees the same
        // model twice.
        _models[slot] = 0u;
    }
}
