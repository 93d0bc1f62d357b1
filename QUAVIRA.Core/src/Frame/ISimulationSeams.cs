/*
 * Gathers the world systems a simulation frame calls into, mostly as parameterless hooks, with a
 * few that take a member, a creature, a count or the frame's view. The interface sets no order of
 * calls; any order the steps need comes from the code that drives the frame.
 */
namespace QUAVIRA.Core.Frame;

/// <summary>
/// The world systems a frame steps through.
/// </summary>
public interface ISimulationSeams
{
    /// <summary>
    /// Takes one of the FrameStep values (Creatures, Area, TerrainState or Sky), so the host hears
    /// which stage of the frame has been reached.
    /// </summary>
    void Reached(FrameStep step);
    void HoldEncounterTimer();
    void FindEncounterTarget(int member);
    void RollRandomEncounter();
    void CheckFauna(int member);
    void PropPhysics();
    void ItemPhysics();
    void SpellAccumulation();
    void CartSound();
    void MarchOrder();
    void MonsterAntagonism();
    void AwardExperience();
    void RampClock(bool ramping);
    void CheckNpcBye();
    void RestUp();
    void NpcUpdate();
    void CheckEvents();
    void CheckTextQueue();
    void CheckTextQuestQueue();
    void CheckDialogQueue();
    void CheckSoundQueue();
    void AttackQueue();
    void AttackQueueObjects();
    void Missiles();
    void PurgeEncounters(int count);
    void PurgeWorldItems(int count);
    void SoundListener(FrameView view);
    int ResetSky(int area);
    int TollBell(int tolls);
    void OutdoorSkyColors();
    void CyclePalette();
    void SyncCreatureObject(int creature);
    void SpellEffects();
    void ParticleEffects(FrameView view);
    void StormSpells();
    void Emitters();
    void TurningObjectsDrawn(FrameView view);
    void ParticleEffectsDrawn(FrameView view);
    void SpellEffectsDrawn(FrameView view);
    uint PickAtCheckTarget(uint inputPick);
    void Weather();
    void Automap(int member);
    void NpcMessageQueue();
    void Ambients();
}
