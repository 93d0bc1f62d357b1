/*
 * Splits what a flying missile needs into two layers. IMissileWorldSeams holds the level queries,
 * listing and attaching objects, creating the missile body, the explosion and spell burst calls,
 * and the client notices. IMissileSeams adds the calls back into the fight: queueing an event,
 * landing the missile on its target, and the item spell index.
 */
namespace QUAVIRA.Core.Missiles;

/// <summary>
/// The world and the other roles a flying missile reaches through.
/// </summary>
public interface IMissileSeams : IMissileWorldSeams
{
    void QueueEvent(int mon, int sequence, int target, int deed, int argument);
    /// <summary>
    /// Takes the hit as an in parameter, a read-only reference to a BlowLanding.MissileHit, and
    /// returns an int to the flight code.
    /// </summary>
    int LandMissile(int shooter, int target, int end, in QUAVIRA.Core.Fight.BlowLanding.MissileHit hit);
    QUAVIRA.Core.Items.IItemSpellIndex ItemSpells { get; }
}

/// <summary>
/// The views into the world a flying missile reaches through.
/// </summary>
public interface IMissileWorldSeams
{
    QUAVIRA.Core.Physics.ILevelAreas Areas { get; }
    bool HasAttach(QUAVIRA.Core.Physics.WorldObject obj, int part);
    Vec3 AttachPoint(QUAVIRA.Core.Physics.WorldObject obj, int part);
    void Unlist(QUAVIRA.Core.Physics.WorldObject obj);
    void List(QUAVIRA.Core.Physics.WorldObject obj);
    void TerrainFollows(QUAVIRA.Core.Physics.WorldObject obj);
    /// <summary>
    /// LevelHit and ObjectSweep both take the segment end by ref, so the call can change it as well
    /// as return its int.
    /// </summary>
    int LevelHit(Vec3 from, ref Vec3 to);
    int ObjectSweep(QUAVIRA.Core.Physics.WorldObject obj, Vec3 from, ref Vec3 to, bool outside, int shooter, int target, int how);
    int PartyGroup(int member);
    /// <summary>
    /// Returns the created body and hands back its number through the out parameter; that number is
    /// the value LeaveTerrain, LieInWorld and the Told notices take.
    /// </summary>
    MissileBody CreateItemObject(int kind, Vec3 at, Vec3 angles, out int number);
    void SetDrawingOrigin(MissileBody body, int attach);
    uint LeaveTerrain(MissileBody body, int number);
    void Attach(QUAVIRA.Core.Physics.WorldObject to, int part, QUAVIRA.Core.Physics.WorldObject obj);
    void LieInWorld(int number);
    int DeadDownSequence(int mon, int sequence);
    void ShowMessage();
    void ReturnItem(int mon, uint tag);
    void SpellBursts(int spell, int caster, int target, in Vec3 place);
    void Explode(int effect, Vec3 at);
    void ExplosionTold(int effect, Vec3 at, int owner, int target, int spell);
    void ItemCreatedTold(int number);
    void MissileTold(int number, bool on);
    void MissileMovedTold(int number);
    void MissileOriginTold(int number, int attach);
    void MissileAttachedTold(int number, int mon, int part);
    void ObjectDeletedTold(int number);
}
