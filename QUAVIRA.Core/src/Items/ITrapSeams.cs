/*
 * Gives traps and chests their host calls: trap lines and cries, trap spells and sounds, opening a
 * chest and hiding its lid, raising and updating a chest monster, switches, disarming, and reading
 * treasure records.
 */
namespace QUAVIRA.Core.Items;

/// <summary>
/// The world the traps and chests reach through.
/// </summary>
public interface ITrapSeams
{
    void Line(TrapLine line, int member, int kind, bool toPlayer);
    void Talk(int member, int cry);
    void TrapSpell(int effect, Vec3 from, Vec3 toward, int member, int power, int spellRow);
    void Sound(int sound, Vec3 at);
    void OpenAnimation(int slot);
    void OpenSound(int slot);
    void HideLid(int slot);
    int ChestMonster(int member, Vec3 place, Vec3 turn, int type);
    void ReadyChestMonster(int mon, int sequence);
    void AddExtension(int slot, int other, int kind);
    void UpdateChestMonster(int slot);
    void HitSwitch(int member, int tag, int power);
    void RateLine(int member, int tag);
    void StartDisarming(int member);
    /// <summary>
    /// Returns a read-only list of treasure entries for a record number, so callers can read the
    /// entries but cannot change them through this type.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<TreasureEntry> TreasureRecord(int record);
}
