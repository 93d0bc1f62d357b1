/*
 * Routes a chest button click for one party member to a spell cast or an item use. Click reads the
 * member's ready mode and data from the world controls and hands them to the static Process, which
 * makes the decision and reports back through the cast, use or refuse callbacks. Cast and Use
 * share a pattern: they do nothing while the creature's Action is above 1, otherwise they mark the
 * panel dirty, clear the queued action, record the spell or slot, and start the deed. Afterwards
 * each may drop the ready mode to 21, when the school's mana is gone or the used slot is empty.
 */
namespace QUAVIRA.Core.Composition;

///<summary>
/// Engages a member's chosen spell or carried item for one chest click.
/// </summary>
/// <remarks>
/// A spell can engage only with enough mana, and an item only when usable.
/// </remarks>
public sealed class ChestActions
{
    private WalkWorld _world;
    private IReadOnlyList<QUAVIRA.Core.Fight.SpellFacts> _spells;

    private const int SpellMode = 16;
    private const int ItemMode = 17;
    private const int SecondSpellMode = 21;

    public ChestActions(WalkWorld world, IReadOnlyList<QUAVIRA.Core.Fight.SpellFacts> spells)
    {
        _world = world;
        _spells = spells;
    }

    public QUAVIRA.Core.Screens.ModeBalls?
    Modes {
        get;
        set;
    }

    ///<summary>
    /// Engages a clicked chest button, returning whether the tag was engaged.
    /// </summary>
    public bool Click(int member, int tag)
    {
        Characters.PartyMember record = _world.Inventory.Members[member];
        // The callbacks capture member and tag, so Process needs no world access; a refusal only
        // plays a sound cue.
        return Process(
            _world.Items.Rules.IsActive(tag),
            _world.Controls.Modes[member],
            _world.Controls.Data[member],
            record,
            _spells,
            _world.Inventory.Kinds,
            spell =>
            {
                Cast(member, tag, spell, record);
            },
            slot =>
            {
                Use(member, tag, slot, record);
            },
            () =>
            {
                _world.SoundCues.Play(22);
            });
    }

    ///<summary>
    /// Engages a ready spell or item, by its school cost and usability.
    /// </summary>
    public static bool Process(
        bool active,
        int mode,
        int data,
        Characters.PartyMember member,
        IReadOnlyList<QUAVIRA.Core.Fight.SpellFacts> spells,
        IReadOnlyList<QUAVIRA.Core.Fight.ItemKind> kinds,
        Action<int> cast,
        Action<int> use,
        Action refuse)
    {
        if (!active)
        {
            return false;
        }
        // The unsigned casts reject negative data as well as indices past the end: data -1 becomes
        // 4294967295 and fails the check.
        if (mode == SpellMode
            && (uint)data < (uint)spells.Count)
        {
            const int PickACatchAtMelee = 9;
            // Spells with any other targeting fall through to the item check, which fails unless
            // mode is 17, so Process returns false.
            if (spells[data].Targeting == PickACatchAtMelee)
            {
                var facts = spells[data];
                if (member.Mana[(int)facts.School] < facts.ManaCost)
                {
                    refuse();
                }
                else
                {
                    cast(data);
                }
                // True is returned whether the spell was cast or refused for lack of mana.
                return true;
            }
        }
        if (mode == ItemMode
            && (uint)data < (uint)member.Items.Length
            && member.Items[data].Id != 0)
        {
            const int Consumable = 3;
            // kinds is indexed directly by the item Id, and Id 0 has already been excluded above.
            if (kinds[member.Items[data].Id].UseKind == Consumable)
            {
                use(data);
            }
            else
            {
                refuse();
            }
            return true;
        }
        return false;
    }

    private void Cast(int member, int tag, int spell, Characters.PartyMember record)
    {
        Physics.Creature creature = _world.Creatures[member];
        // Here the cast is dropped silently, even though Process has already reported the tag as
        // engaged.
        if (creature.Action > 1)
        {
            return;
        }
        _world.Motion.PanelDirty[member] = true;
        const int NotTouching = -1;
        PartyMovement.QueuedDeed[] queue = _world.Motion.ActionQueue;
        // The with-expression yields a new value, so it must be stored back into the array slot
        // for the queue to change.
        queue[member] = _world.Motion.ActionQueue[member] with { Action = NotTouching };
        creature.CurrentSpell = spell;
        _world.Deeds.Casting.StartSpell(member, tag);
        int data = _world.Controls.Data[member];
        if (_world.Controls.Modes[member] == SpellMode)
        {
            // A school at zero or below advances the spell memory; Data is read again afterwards,
            // and only if it still names the same spell does the ready mode fall back to 21.
            if (record.Mana[(int)_spells[data].School] <= 0)
            {
                Modes?.AdvanceSpellMemory(member, 1);
                if (_world.Controls.Data[member] == data)
                {
                    _world.Controls.SetReadyMode(member, SecondSpellMode, 0, 1);
                }
            }
        }
    }

    private void Use(int member, int tag, int slot, Characters.PartyMember record)
    {
        Physics.Creature creature = _world.Creatures[member];
        if (creature.Action > 1)
        {
            return;
        }
        _world.Motion.PanelDirty[member] = true;
        const int NotTouching = -1;
        PartyMovement.QueuedDeed[] queue = _world.Motion.ActionQueue;
        queue[member] = _world.Motion.ActionQueue[member] with { Action = NotTouching };
        creature.CurrentItem = slot;
        _world.Deeds.Use.Use(member, tag);
        // Once the used slot is empty, the carried load is recomputed and the current item and
        // data are reset to -1.
        if (_world.Controls.Modes[member] == ItemMode
            && record.Items[slot].Id == 0)
        {
            record.Carried = (short)_world.Inventory.Inventory.Load(record);
            creature.CurrentItem = -1;
            _world.Controls.Data[member] = -1;
            _world.Controls.SetReadyMode(member, SecondSpellMode, 0, 1);
        }
    }
}
