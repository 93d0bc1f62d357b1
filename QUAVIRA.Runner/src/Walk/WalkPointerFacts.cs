using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The rules' view of the running game, read from the world the movement rules wait in: whose row each
/// creature stands for, the mode each member is set to, whose mode it is while the panel shows another.
/// </summary>
public sealed class WalkPointerFacts(WalkWorld world, IReadOnlyList<SpellFacts> spells, ModeBalls modes) : IPointerFacts
{
    /// <summary>
    /// The top bit of a species' mind word marks it as fought.
    /// </summary>
    private const uint Fought = 0x8000_0000;
    private const int NoPartner = -1;
    private const int CreatureSpells = 1000; // an enemy's own technique ids

    public int ReadyMode(int member) => world.Controls.Modes[member];

    public int SpecialOperation(int member) => modes.SpecialOperation[member];

    public int ReadyTarget(int member) => world.Controls.Targets[member];

    /// <summary>
    /// This is 0 when there are no clicks or no world behind them.
    /// </summary>
    public int SafeMode => world.Clicks?.World?.SafeMode() ?? 0;

    public bool SafeModeOverride => world.Controls.SafeModeOverride;

    public int ReadySpellRow(int member) => world.Creatures[member].CurrentSpell;

    public int ReadyItemSlot(int member) => world.Creatures[member].CurrentItem;

    public (int Command, int Spell) Item(int member, int slot)
    {
        PartyMember record = world.Inventory.Members[member];

        // The unsigned compare also catches negative slots. A missing record or a slot out of
        // range gives (0, 0).
        return record is null || (uint)slot >= record.Items.Length ? (0, 0) : ((int)record.Items[slot].Id, (int)record.Items[slot].Spell);
    }

    // A technique id at or above the enemy range names an enemy's own technique; any other id names the row
    // of the spell with that id, or none.
    public int ItemSpellRow(int spellId)
    {
        if (spellId >= CreatureSpells)
        {
            // Enemy ids pass through unchanged, so the caller must tell them apart from spell rows
            // by range.
            return spellId;
        }

        for (var index = 0; index < spells.Count; index++)
        {
            if (spells[index].Id == spellId)
            {
                return index;
            }
        }

        // When two spells share an id, the first row found is the one returned.
        return NoPartner;
    }

    /// <summary>
    /// Rows out of range, including NoPartner, have no targeting.
    /// </summary>
    public int Targeting(int row) => (uint)row < (uint)spells.Count ? spells[row].Targeting : 0;

    public TargetCreature Creature(int slot)
    {
        if ((uint)slot >= (uint)world.Creatures.Count)
        {
            return default;
        }

        Creature subject = world.Creatures[slot];
        uint[] minds = world.Npcs.Npc.MindBits;
        // Species 0 and species beyond the mind table never ask. A creature with no Npc is never
        // equal to NoPartner, so it does not ask either.
        var asksTownAnswer = subject.Species > 0 && subject.Species < minds.Length && (minds[subject.Species] & Fought) == 0 && subject.Npc?.TalkingTo == NoPartner;

        // The flags are the creature type's own two kind bytes.
        return new(subject.Type?.KindFlags ?? 0, subject.Type?.KindFlags2 ?? 0, subject.DeathState, asksTownAnswer);
    }

    // The prop at an object slot, where there are clicks to ask.
    public PropKind? Prop(int objectSlot) => ((ITargetActionSeams?)world.Clicks)?.Prop(objectSlot);

    public bool EntityNamed(uint target) => world.EntityNamed(target);
}
