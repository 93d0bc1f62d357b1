/*
 * Gives items placed in the level their host calls: area and collision queries, ground height,
 * making and settling item objects, keeping their instances, detaching items from creatures, and
 * reading and setting an npc's gold.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world items placed in the level reach through.
/// </summary>
public interface IWorldItemSeams
{
    QUAVIRA.Core.Physics.ILevelAreas Areas { get; }
    bool MayPlace();
    Vec3 Collide(Vec3 from, Vec3 to);
    /// <summary>
    /// Takes the point by ref, so the call can move it as well as return its answer.
    /// </summary>
    bool FloatsOnLava(int bsp, ref Vec3 at);
    float GroundHeight(Vec3 at, float lift);
    int CreateItemObject(int kind, Vec3 place, Vec3 turn, int mode);
    void SettleBoxed(int slot, Vec3 place, Vec3 turn);
    void MarkDropped(int slot, bool notSolid, bool onLava);
    void KeepInstance(int slot, QUAVIRA.Core.Fight.InventoryItem instance);
    void NewItem(int slot);
    void RemoveObject(int slot);
    int AttachPlaces(int mon);
    bool Attached(int mon, int place);
    int DropAttached(int mon, int place, int turn);
    void Detached(int mon, int place, int slot);
    void ResetWeapon(int mon);
    float ModelHeight(int mon);
    int NpcGold(int mon);
    void SetNpcGold(int mon, int gold);
}
