/*
 * Gives fight deeds and rider swaps the world services they call, forwarding to the creature
 * table, object world, animations, sounds, combat log, attachments and mount roster. The turn and
 * frame come as factories that are called at each fade, so a fade always uses the current ones.
 * NPC talk, inventory, crates, items, allies and riding are optional properties set after
 * construction; when one is unset, its calls do nothing or return a fallback: no replacement, a
 * default prop or a price of 0. Several notification methods are empty. Spell line tests use the
 * creature seams' stopping level line.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>The world services the deeds call: the animations, the fades, the log, the crates and
/// props, the item bookkeeping, the mount roster and riders, the NPC talk, and the line test.</summary>
public sealed class WalkDeedSeams : IFightDeedWorldSeams, IRiderSwapSeams
{
    /// <summary>
    /// Returned by LoadProp when no crates are set.
    /// </summary>
    private const int NoReplacement = -1;

    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    /// <summary>
    /// Called fresh at each Fade instead of being stored, so the value never goes stale between
    /// turns.
    /// </summary>
    private readonly Func<CreatureTurn> _creatureTurn;
    private readonly Func<TurnFrame> _frame;
    private readonly IAnimationSets _animations;
    private readonly WalkCreatureSeams _lines;
    private readonly ICombatLog _reports;
    private readonly QUAVIRA.Core.Creatures.CreatureAttachments _attachments;
    private readonly WorldSounds _sounds;
    private readonly IReadOnlyList<SpellFacts> _spells;
    private readonly QUAVIRA.Core.PartyMovement.RiderLanding _landing;

    public WalkDeedSeams(CreatureTable table, ObjectWorld world, Func<CreatureTurn> creatureTurn,
        Func<TurnFrame> frame, IAnimationSets animations, WalkCreatureSeams lines, ICombatLog reports,
        QUAVIRA.Core.Creatures.CreatureAttachments attachments, WorldSounds sounds,
        IReadOnlyList<SpellFacts> spells, QUAVIRA.Core.PartyMovement.RiderLanding landing)
    {
        _table = table; _world = world; _creatureTurn = creatureTurn; _frame = frame; _animations = animations;
        _lines = lines; _reports = reports; _attachments = attachments; _sounds = sounds;
        _spells = spells; _landing = landing;
        // A new, empty roster is created here, but it can be swapped through the setter.
        Mounts = new QUAVIRA.Core.PartyMovement.MountTable();
    }

    public IAnimationSets Animations => _animations;
    public void WeaponSwapped(int mon, int item) => _attachments.ResetWeapon(mon, item);

    public void QuiverTold(int member) { }
    public void QuestFlagTold(int member, int flag) { }

    public Action<int>? FinalBlast { get; set; }
    public void SpiritDiesForGood(int mon) => FinalBlast?.Invoke(mon);

    public WalkNpcTalk? Npcs { get; set; }

    public void NpcMessagesDropped(int npc)
    {
        Npcs?.Messages.Purge(npc, -1);
    }

    public void NpcSaysGoodbye(int npc, int member) => Npcs?.Local.Adios(npc, member);

    public void NpcAlone(int npc)
    {
        // Nothing happens unless both NPC talk is set and the NPC has a mind.
        if (Npcs is not null && _table[npc].Mind is not null)
            Npcs.Acts.Alone(npc);
    }

    /// <summary>
    /// Empty, so the failed removal that RemoveFromMount reports through it has no further effect
    /// here.
    /// </summary>
    public void RidingInconsistent(RidingFault fault) { }

    public bool SplitLanding(int mount, int rider, int kind, float room, float rise) =>
        _landing.Blocked(mount, rider, kind, room, rise);

    public void DismountRefusedSound() => _sounds.Play(22);

    /// <summary>The mounts' roster and the riding seams over it.</summary>
    public QUAVIRA.Core.PartyMovement.MountTable Mounts { get; set; }
    public QUAVIRA.Core.PartyMovement.IMountRiderSeams? Riding { get; set; }

    public void RemoveFromMount(int rider, int mount)
    {
        if (!Mounts.Remove(_table, rider, mount))
            RidingInconsistent(RidingFault.MountHasNoIndex);
    }

    public int AddToMount(int rider, int mount) => Mounts.Add(_table, rider, mount);
    public void AdjustRider(int rider, int mount)
    {
        // Riding is read once into a local, and the adjustment is skipped when it is unset.
        QUAVIRA.Core.PartyMovement.IMountRiderSeams? seams = Riding;
        if (seams is not null) QUAVIRA.Core.PartyMovement.MountRider.Adjust(_table, seams, rider, mount);
    }
    public void EndWalk(int creature) => _animations.EndWalk(creature);

    /// <summary>
    /// The model lift is doubled; for example, a lift of 1.5 gives a height of 3.
    /// </summary>
    public float ModelHeight(int mon) => _world.CreatureObjects[mon].ModelLift * 2f;

    public void MountStackTold(int mount) { }

    public void DismountTold(int rider, int mount, int index) { }

    public ICombatLog Log => _reports;

    public WalkInventory? Inventory { get; set; }

    public WalkCrates? Crates { get; set; }

    public WalkItemsInWorld? Items { get; set; }

    public void ItemGone(int member, int slot) => Inventory?.Inventory.Remove(member, slot);

    public void GiveItem(int member, int kind, int how, InventoryItem item) =>
        Items?.Deeds.Receive(member, kind, (QUAVIRA.Core.Items.Receipt)how, item);

    /// <summary>The NPC's price for the item kind; 0 without talk or a mind.</summary>
    public int NpcPrice(int npc, int kind)
    {
        WalkNpcTalk? t = Npcs;
        // The mind is looked up only when talk is set, so a null mind stands for either missing
        // talk or a missing mind, and both give 0.
        NpcMind? mind = t is not null ? _table[npc].Mind : null;
        return mind is null ? 0 : t!.Trade.ItemPrice(mind, kind);
    }

    public void Fade(int mon, int direction, int level, int target, int period) =>
        _creatureTurn().BeginFade(mon, _table[mon], _world.CreatureObjects[mon], direction, level, target, period, _frame());

    public void SpellNotFound(int id) { }

    public void ArrowsDropped(int mon) => Items?.World.DropArrows(mon);

    public int SpellAnimation(int mon, int sequence) =>
        CastSequences.Find(_table[mon], _world.CreatureObjects[mon].Animations, sequence);

    public void PickLock(int mon, int target, int power) => Items?.Rules.Pry(mon, target, power, true);

    /// <summary>
    /// Without crates, a prop for the slot is built with false, -1 and 0 for its other fields.
    /// </summary>
    public SmashProp PropAt(int slot) => Crates?.PropAt(slot) ?? new SmashProp(slot, false, -1, 0);

    /// <summary>
    /// The target is ignored; the sound plays at the given point.
    /// </summary>
    public void SmashSound(int sound, int target, Vec3 at) => _sounds.Point(sound, at);
    public void CrateEffect(int effect, Vec3 from, Vec3 at) => Crates?.Effect(effect, from, at);
    public void PropRemoved(int slot) => Crates?.Remove(slot);

    public int LoadProp(int slot, int replacement) => Crates?.Load(slot, replacement) ?? NoReplacement;

    public void PropTold(int slot) { }

    public void CrateTreasure(int attacker, int target, int spell) => Crates?.Treasure(attacker, target, spell);

    public int CastAnimation(int mon, int spell) =>
        CastSequences.Requested(_table[mon], _world.CreatureObjects[mon].Animations, spell, _spells);

    public void FindAllyTarget(int mon, int range, int spellId) =>
        Allies?.Choose(mon, range, spellId, _spells[spellId].Targeting);

    public AllySpellTargets? Allies { get; set; }
    public int LineHit(int mon, Vec3 from, Vec3 to)
    {
        // The tracer gets a local copy of the end point by ref, so any change it makes stays
        // inside this method; the level-line callback is the stopping form.
        return SpellSight.Trace(_world.Grid, _world.CreatureObjects[mon], from, ref to, _lines.LevelLineStopping);
    }
}
