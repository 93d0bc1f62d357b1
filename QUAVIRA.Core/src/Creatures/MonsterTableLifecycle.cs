using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
///   The creature table's life as a bundle, the port of Monster::Init, UnloadModels and Done —
///   three walks over the slots, the model records and the creature table, nothing past the
///   bundle: the ant holes, the sounds, the object tables and the rotation trees are the seams's
///   to do.
/// </summary>
public sealed class MonsterTableLifecycle
{
    private CreatureTable _table;

    private ModelTable _models;

    private HoldTriggers _holds;

    private IMonsterTimers _timers;

    private MoveSounds _moveSounds;

    private IMonsterLifecycleSeams _seams;

    /// <summary>
    /// The fletching clock starts one minute out, not at zero like the crush clock.
    /// </summary>
    private const int FletchArrowStartMs = 60000;

    /// <summary>
    ///   The first creature slot; the six before it are controlled members.
    /// </summary>
    private const int FirstCreatureSlot = 6;

    /// <summary>
    ///   The end of the creature slots walked by Init and Done.
    /// </summary>
    private const int CreatureSlots = 200;

    /// <summary>
    ///   The model slots UnloadModels frees.
    /// </summary>
    private const int ModelSlots = 134;

    /// <summary>
    ///   The model slots Done frees.
    /// </summary>
    private const int CreatureModelSlots = 128;

    public MonsterTableLifecycle(
        CreatureTable table,
        ModelTable models,
        HoldTriggers holds,
        IMonsterTimers timers,
        MoveSounds moveSounds,
        IMonsterLifecycleSeams seams)
    {
        _table = table;
        _models = models;
        _holds = holds;
        _timers = timers;
        _moveSounds = moveSounds;
        _seams = seams;
    }

    /// <summary>
    ///   Monster::Init: the ants are set up, the hold triggers are forgotten, the crush and
    ///   fletching clocks start over, the model record count is reset, the NPC list is dropped,
    ///   every creature slot is left empty with its object forgotten, and the rotation trees are
    ///   cleared.
    /// </summary>
    public void Init()
    {
        _seams.InitAnts();
        _holds.Count = 0;
        _timers.CrushTimer = 0;
        _timers.FletchTimer = FletchArrowStartMs;
        _models.RecordCount = 0;
        _seams.ActiveNpcs.Clear();
        // Slots 6 to 199 are emptied; the six member records and their objects are left as they
        // are.
        for (int slot = FirstCreatureSlot; slot < CreatureSlots; slot++)
        {
            Empty(slot);
            _seams.ForgetObject(slot);
        }

        // Init only zeroes the tree handles and frees nothing; freeing them is left to
        // UnloadModels and Done.
        Array.Clear(_models.RotationTrees);
    }

    /// <summary>
    ///   Monster::UnloadModels: every model slot is freed and cleared, and the three rotation
    ///   trees are freed — the record count is not reset.
    /// </summary>
    public void UnloadModels()
    {
        // All 134 model slots are freed here, while Done frees only the first 128, so slots 128 to
        // 133 outlive Done.
        for (int slot = 0; slot < ModelSlots; slot++)
        {
            FreeSlot(slot);
        }

        FreeRotationTrees();
    }

    /// <summary>
    ///   Monster::Done: the sounds are stopped, the NPC tables torn down, and every creature slot's
    ///   attachments, object and record released, then the shadow textures, the model slots and
    ///   the rotation trees, with the creature target going with them.
    /// </summary>
    public void Done()
    {
        _moveSounds.Kill();
        // Each listed NPC is torn down before the list is cleared, so none is missed or done
        // twice.
        foreach (int npc in _seams.ActiveNpcs)
        {
            _seams.NpcDone(npc);
        }

        _seams.ActiveNpcs.Clear();
        _seams.NpcTablesDone();
        _models.RecordCount = 0;
        for (int slot = FirstCreatureSlot; slot < CreatureSlots; slot++)
        {
            // Emptying leaves the record's position alone, so the object-list removal below can
            // still use it.
            Empty(slot);
            WorldObject? obj = _seams.ObjectOf(slot);
            if (obj != null)
            {
                // Attachments go first, then the object leaves the list at the record's position,
                // and only then is it freed.
                _seams.FreeAttachments(slot);
                _seams.RemoveFromObjectList(obj, _table[slot].Position);
                _seams.FreeObject(slot);
            }
        }

        _seams.FreeShadowTextures();
        for (int slot = 0; slot < CreatureModelSlots; slot++)
        {
            FreeSlot(slot);
        }

        FreeRotationTrees();
        _seams.ClearTarget();
    }

    private void Empty(int slot)
    {
        Creature creature = _table[slot];
        creature.InUse = 0;
        creature.HasTemplate = false;
        creature.Type = null;
    }

    private void FreeSlot(int slot)
    {
        if (_models[slot] != 0u)
        {
            _seams.FreeModel(_models[slot]);
        }

        _models[slot] = 0u;
    }

    private void FreeRotationTrees()
    {
        // The trees are freed in the fixed order 0, 2, 1, and each handle is zeroed after its
        // free, so a second call frees nothing.
        foreach (int slot in new[] { 0, 2, 1 })
        {
            if (_models.RotationTrees[slot] != 0u)
            {
                _seams.FreeRotationTree(_models.RotationTrees[slot]);
                _models.RotationTrees[slot] = 0u;
            }
        }
    }
}
