/*
 * Declares the host calls used when party members move between level segments, all over one shared
 * creature table. One group takes a member out of the current level: combat view, targets, mount,
 * body parts, filing and registry. Another writes, unloads and loads levels by spoke number. A
 * third files and dresses a member and sets switches, quest states and input.
 */
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.PartyMovement;

public interface ISegmentTransferSeams
{
    CreatureTable Creatures { get; }

    void CombatViewOff(int steered);
    void ForgetTargets(int member);
    void Dismount(int member, int mount);
    void FreeBodyParts(int member);
    void Unfile(int member);
    void RemoveFromRegistry(int member);
    int InteriorOf(int member);
    /// <summary>
    /// Origin returns a nullable position, so a caller must handle null for a bsp number before
    /// using it.
    /// </summary>
    Vec3? Origin(int bsp);

    void ShowLoading();
    void FlushJournals();
    void WriteLevel(int spoke);
    void Unload();
    void Load(int spoke);
    void File(int member);
    void Dress(int member, int modelSlot);
    void SetSwitch(int sw, int state);
    void QuestStates();
    void ClearInput();
}
