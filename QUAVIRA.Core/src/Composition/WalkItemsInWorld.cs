using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The item, trap, chest-sound and experience seams of the walk's world, pointable at the one
/// turn's objects and carrying the show text for those. The walk is Wolf's single-player client,
/// so the sends to other players are empty and the local player is always in the world.
/// </summary>
public sealed class WalkItemsInWorld : ITrapSeams, IItemDeedSeams,
    IExperienceSeams, IItemRequestSeams, IChestSoundSeams
{
    /// <summary>
    /// Every field is set once in the constructor; only Steered, Lines, TrapSpells and the settable
    /// hooks change afterwards.
    /// </summary>
    readonly Party _party;
    readonly CreatureTable _table;
    readonly IReadOnlyList<ItemKind> _kinds;
    readonly Fight.Fight _fight;
    readonly Fight.FightDeeds _fightDeeds;
    readonly WalkFightSeams _fightSeams;
    readonly WalkItemObjects _objects;
    readonly WalkInventory _inventory;
    readonly IReadOnlyList<IReadOnlyList<TreasureEntry>> _records;
    readonly Action<int, uint, int, int> _hitSwitch;
    readonly PartyControls _controls;
    readonly ChestOpenSound _chestSound;
    readonly LevelObjects _boxObjects;
    readonly IReadOnlyDictionary<int, StartingProp> _props;
    readonly IReadOnlyList<string>? _unknownNames;

    /// <summary>
    /// Starts from the starting game's steered member. LocalPlayer and ShowStolen read it at call
    /// time, so changing it changes the member they use.
    /// </summary>
    public int Steered { get; set; }

    /// <summary>The lines noted, in the order they occur - the route's record.</summary>
    public List<ItemLine> Lines { get; } = new();

    /// <summary>The trap spells fired (spell row, member, power), in the order they occur.</summary>
    public List<(int, int, int)> TrapSpells { get; } = new();

    /// <summary>
    /// The build order matters. World must exist before the objects' leave hook points at it. Boxes
    /// needs World and Experience. Rules needs Traps, Boxes and Deeds, so it comes last.
    /// </summary>
    public WalkItemsInWorld(StartingGame start, QUAVIRA.Core.World.GameState state, QUAVIRA.Core.Sound.WorldSounds sounds, Fight.Fight fight,
        Fight.FightDeeds deeds, WalkFightSeams fightSeams, WalkItemObjects objects,
        WalkInventory inventory, ObjectIds ids,
        IReadOnlyList<EventSwitch> switches, Action<int, uint, int, int> hitSwitch,
        PartyControls controls)
    {
        // These are read once. The pieces built below share these instances with the state.
        var table = state.Creatures;
        var world = state.World;
        var party = state.Party;
        var random = state.Random;
        // Sounds is set before this object is passed to Experience, Boxes, Deeds and Rules as
        // their seams.
        Sounds = sounds;
        _party = party;
        _table = table;
        _kinds = start.ItemKinds;
        _fight = fight;
        _fightDeeds = deeds;
        _fightSeams = fightSeams;
        _objects = objects;
        // Built over the same objects, creature table and world as the item stretch, so extension
        // entries and world items refer to the same slots.
        ObjectExtensions = new WalkObjectExtensions(objects, table, world);
        _inventory = inventory;
        _records = start.TreasureRecords;
        _hitSwitch = hitSwitch;
        _controls = controls;
        Steered = start.Steered;
        // The spread copies start.Traps into a fresh array, so the trap list is fixed when this
        // object is built.
        Traps = new ArraySegment<Trap>([.. start.Traps]);
        World = new QUAVIRA.Core.Items.WorldItems(start.ItemKinds, objects.Objects, table, party, world, TrigTables.Game, random, objects)
        {
            Spoke = start.Spoke,
        };
        // An object leaving through the item objects is dropped from World's list. This needs
        // World assigned on the line above.
        objects.LeftTheWorld = World.RemoveFromList;
        // Experience takes this object as its IExperienceSeams.
        Experience = new QUAVIRA.Core.Characters.Experience(table, party, fight.Book, this);
        var treasureRules = new TreasureRules(start.TreasureLists, inventory.Maker, random);
        // Boxes gets the World and Experience built just above. Moving this line earlier would
        // pass nulls.
        Boxes = new BoxTreasure(start.ItemKinds, objects.Objects, party, deeds.Sheet, treasureRules, inventory.Maker,
            World, Experience, random, this);
        Deeds = new ItemDeeds(objects.Objects, table, party, inventory.Inventory, inventory, this);
        // Rules gets Traps, Boxes and Deeds, so it must follow all three.
        Rules = new TrapRules(Traps, ids, objects.Objects, table, party, deeds.Sheet, inventory.Keys, switches, fight.Landing, deeds.Spells,
            Boxes, Deeds, random, this);
        // This is the same objects table handed to World, Boxes, Deeds and Rules, so BoxName reads
        // what those rules write.
        _boxObjects = objects.Objects;
        _props = start.Props;
        // With no texts, item boxes get an empty name.
        _unknownNames = start.Texts?.KindUnknownNames;
        // A slot with no prop entry plays sound 0.
        _chestSound = new ChestOpenSound(world, slot => start.Props.TryGetValue(slot, out StartingProp prop) ? prop.Sound : (short)0, this);
    }

    /// <summary>
    /// A box's authored name - a prop's by slot, an item's by kind - or empty when it has none or
    /// the level says nothing.
    /// </summary>
    public string BoxName(int tag)
    {
        // Data is read for every tag before the item/prop split, so reference.Index must be in
        // range for props too.
        var reference = ObjectRef.Of(tag);
        // For an item, this data value is the index into the unknown-kind names.
        int index = _boxObjects.Data[reference.Index];
        if (reference.IsItem)
        {
            // The uint cast lets one comparison reject negative indices, because -1 becomes
            // 4294967295, which is never below Count.
            return (_unknownNames is { } names && (uint)index < names.Count) ? names[index] : string.Empty;
        }
        // A prop's name is looked up by the object slot itself, not by the data value read above.
        return reference.IsProp && _props.TryGetValue(reference.Index, out StartingProp prop) ? prop.Name : string.Empty;
    }

    /// <summary>Reword the trap lines.</summary>
    public Func<TrapLine, int, int, string>? TrapText { get; set; }

    /// <summary>Reword a rate line.</summary>
    public Func<int, int, string>? RateText { get; set; }

    /// <summary>Reword a give line.</summary>
    public Func<GiveLine, int, int, string, string>? GiveText { get; set; }

    /// <summary>Reword a receipt line.</summary>
    public Func<Receipt, int, string, bool, int, string>? ReceiptText { get; set; }

    /// <summary>Reword the award line.</summary>
    public Func<int, int, string>? AwardText { get; set; }

    /// <summary>
    /// What becomes of a monster a box's spells catch. Unset, a caught monster only reads as caught.
    /// </summary>
    public TrapCreature? TrapCreatures { get; set; }

    /// <summary>The level's traps, in slot order.</summary>
    public IReadOnlyList<Trap> Traps { get; }

    /// <summary>The trap mechanics.</summary>
    public TrapRules Rules { get; }

    /// <summary>The treasure mechanics (find/swap/traps).</summary>
    public BoxTreasure Boxes { get; }

    /// <summary>The world's item stretch - the monster/prop drops.</summary>
    public WorldItems World { get; }

    /// <summary>
    /// The item deeds over the world's objects.
    /// </summary>
    public ItemDeeds Deeds { get; }

    /// <summary>
    /// Wolf's ExperienceClass, with this as its seams.
    /// </summary>
    public Experience Experience { get; }

    /// <summary>
    /// The object-extensions seams' table.
    /// </summary>
    public WalkObjectExtensions ObjectExtensions { get; }

    /// <summary>
    /// The attachments put up (slot, extension, kind), in creation order.
    /// </summary>
    public IEnumerable<(int Slot, int Other, int Kind)> Extensions => ObjectExtensions.Entries;

    /// <summary>Where the lines go.</summary>
    public Action<string>? Show { get; set; }

    /// <summary>A member's read name for the lines.</summary>
    public Func<int, string>? Name { get; set; }

    /// <summary>A kind's read name for the lines - Wolf's <c>item->name</c>.</summary>
    public Func<int, string>? KindName { get; set; }

    /// <summary>Drop a monster's treasure into the world.</summary>
    public void DropLoot(int mon) => World.CreatureTreasure(mon);

    /// <summary>Note a line - it is the route's record - and show its text if the border gave one.</summary>
    void Note(int member, string what, int kind, string text)
    {
        // The record is added whether or not Show is set. Show is called even with an empty string
        // when no rewording hook is set.
        Lines.Add(new ItemLine(member, what, kind));
        Show?.Invoke(text);
    }

    /// <summary>
    /// Whose line this is: the member's own name; the fallback is the bare slot for a path with no
    /// texts to mind.
    /// </summary>
    string Who(int member) => Name?.Invoke(member) ?? $"member {member}";

    /// <summary>The read name of the thing.</summary>
    string Thing(int kind) => KindName?.Invoke(kind) ?? $"item {kind}";

    /// <inheritdoc />
    public void Line(TrapLine line, int member, int kind, bool toPlayer)
    {
        // The enum name is the record's label, so renaming a TrapLine member changes the recorded
        // route.
        Note(member, line.ToString(), kind, TrapText?.Invoke(line, member, kind) ?? string.Empty);
    }

    /// <summary>Wolf's CX_talk(0, cry): speak one of the member's cry messages. The walk has no
    /// voiced channels, so the record is the line; this hook pronounces it where wired.</summary>
    public System.Action<int, int, string>? MemberTalk { get; set; }

    /// <inheritdoc />
    public void Talk(int member, int cry)
    {
        // The cry number goes in the kind field. The hook gets empty text because the walk has no
        // voiced line to pass.
        Lines.Add(new ItemLine(member, "Cry", cry));
        MemberTalk?.Invoke(member, cry, "");
    }

    /// <inheritdoc />
    public void TrapSpell(int effect, Vec3 from, Vec3 toward, int member, int power, int spellRow)
    {
        // Both records are written before the effect hook, so they stay in place when TrapEffect
        // is unset.
        TrapSpells.Add((spellRow, member, power));
        Lines.Add(new ItemLine(member, "TrapSpell", spellRow));
        TrapEffect?.Invoke(effect, from, toward, power, member, spellRow);
    }

    /// <summary>
    /// What fires a trap spell. Unset, a bare world only keeps the record (<see cref="TrapSpells"/>).
    /// </summary>
    public Action<int, Vec3, Vec3, int, int, int>? TrapEffect { get; set; }

    /// <summary>
    /// The world's sound device (<see cref="WorldSounds"/>) every item path's sound goes through.
    /// </summary>
    public WorldSounds Sounds { get; }

    /// <summary>
    /// A sound at a point.
    /// </summary>
    public void Sound(int sound, Vec3 at) => Sounds.Point(sound, at);

    /// <summary>
    /// The opening animation: the prop's own sequence-0 animation.
    /// </summary>
    public void OpenAnimation(int slot) => PlayPropAnimation(slot, 0);

    /// <summary>
    /// A prop's own animation starting - the queue is the fight's, which therefore borrows the box
    /// stretch's <see cref="WalkItemObjects"/> for its object control.
    /// </summary>
    public void PlayPropAnimation(int slot, short sequence)
    {
        // A missing body, a negative sequence or one past the body's last sequence plays nothing,
        // with no error.
        if (_objects.Body(slot) is { } body && sequence >= 0 && sequence < body.Sequences.Count)
        {
            _fight.Queue.PlaySceneAnimation(body, sequence, controllerOfNetworkGame: false, _fightSeams);
        }
    }

    /// <summary>
    /// The opening sound: the prop's own sound - Wolf's <c>ObjectSound</c>.
    /// </summary>
    public void OpenSound(int slot) => _chestSound.Open(slot);

    /// <summary>
    /// A sound at a prop, offset from it.
    /// </summary>
    public void PropSound(int sound, int slot, Vec3 offset) => Sounds.Play(sound, SoundPlace.Prop, slot, offset);

    /// <summary>
    /// The lid drop's second half - Wolf's <c>game_object.SetPolygonGroup(1)</c>.
    /// </summary>
    public void HideLid(int slot) => _objects.Body(slot)?.SetPolygonGroup(1, 0);

    /// <summary>
    /// The chest-animation spawn - the level's monster builder.
    /// </summary>
    public Func<int, Vec3, Vec3, int, int>? ChestCreatures { get; set; }

    /// <inheritdoc />
    public int ChestMonster(int member, Vec3 place, Vec3 turn, int type) =>
        ChestCreatures?.Invoke(member, place, turn, type) ?? 0;

    /// <inheritdoc />
    public void ReadyChestMonster(int mon, int sequence) => TrapCreatures?.Ready(mon, sequence);

    /// <inheritdoc />
    public void AddExtension(int slot, int other, int kind) => ObjectExtensions.Add(slot, other, kind);

    /// <inheritdoc />
    public void UpdateChestMonster(int slot) => ObjectExtensions.Follow(slot);

    /// <summary>
    /// Trap switch hits carry slot -1. The item-request path on the other interface passes a real
    /// slot. The tag's bits are passed on as uint.
    /// </summary>
    void ITrapSeams.HitSwitch(int member, int tag, int power) => _hitSwitch(member, (uint)tag, -1, power);

    /// <summary>
    /// Wolf's <c>Trap_Rate</c> line.
    /// </summary>
    public void RateLine(int member, int tag) => Note(member, "Rate", tag, RateText?.Invoke(member, tag) ?? string.Empty);

    /// <summary>
    /// Wolf's <c>Monster_StartDisarming</c> - put the member into <c>ACT_DISARMING</c>
    /// (action_arg 16, action_animation <c>DISARMING_SEQUENCE</c> = 171).
    /// </summary>
    public void StartDisarming(int member)
    {
        // The member's action fields are written before the animation starts. 171 is both the
        // stored ActionAnimation and the sequence played.
        var body = _table[member];
        body.Action = 16;
        body.ActionArg = 16;
        body.ActionAnimation = 171;
        body.Gait = 0;
        _fightSeams.Animations.PlayAnimation(member, 171, 172, 172, 172);
    }

    /// <summary>
    /// Record 0, negative or out-of-range indices, and a null row all read as an empty list, so
    /// callers never get null.
    /// </summary>
    public IReadOnlyList<TreasureEntry> TreasureRecord(int record) =>
        record > 0 && record < _records.Count ? _records[record] ?? Array.Empty<TreasureEntry>() : Array.Empty<TreasureEntry>();

    /// <summary>
    /// Wolf's <c>wf_action_time(mon, FALSE)</c> - for a creature's ramp duration.
    /// </summary>
    public int RampTime(int mon) => _fight.Rules.ActionTimeOf(mon);

    /// <inheritdoc />
    public int LocalPlayer => _party[Steered]?.Player ?? 0;

    /// <summary>
    /// The other players' share of a gift. No network in the walk.
    /// </summary>
    public void SendGift(int member, int kind, Receipt how, InventoryItem? instance) { }

    /// <inheritdoc />
    public float PhaseMultiplier => _fight.Rules.PhaseMultiplier;

    /// <inheritdoc />
    public void NoteTaken() { }

    /// <inheritdoc />
    /// <summary>
    /// The members' occupied slot list (Wolf's <c>active_item[i]</c>, 16 slots each) - held by the
    /// route so this teardown and the list's adds meet on one seam.
    /// </summary>
    public (int[] Occupied, int Member)? Occupied { get; set; }

    /// <summary>
    /// Member is the start offset into Occupied. Exactly 16 entries are scanned, so Member + 16
    /// must not exceed the array length. For example, Member 32 scans indices 32 to 47.
    /// </summary>
    public void FreeOccupied(int slot)
    {
        // With Occupied unset, freeing is a no-op.
        if (Occupied is not (var occupied, var member))
        {
            return;
        }
        // Every entry matching the slot is zeroed, so duplicate occupancy is cleared in one pass.
        for (int i = member; i < member + 16; i++)
        {
            if (occupied[i] == slot)
            {
                occupied[i] = 0;
            }
        }
    }

    /// <inheritdoc />
    public void RemoveItemExtension(int slot) => ObjectExtensions.Remove(slot);

    /// <inheritdoc />
    public void RemoveObject(int slot) => _objects.Remove(slot);

    /// <inheritdoc />
    public bool Regrow(int mon, int kind) =>
        new AttachmentRegrowth(_kinds, new WalkRegrowSeams(_objects.Attachments))
            .Regrow(mon, kind, false, true);

    /// <summary>
    /// The monster's animation sets (<see cref="IAnimationSets"/>), the fight's.
    /// </summary>
    public IAnimationSets Animations => _fightSeams.Animations;

    /// <summary>
    /// Wolf's CA_npc (item.cpp) - an offer to an NPC and whether he takes it.
    /// </summary>
    public Func<int, int, int, bool>? NpcGift { get; set; }

    /// <inheritdoc />
    public bool OfferToNpc(int npc, int giver, int slot) =>
        NpcGift?.Invoke(npc, giver, slot) ?? false;

    /// <summary>
    /// A give's line - the giver, the receiver and the thing's read name.
    /// </summary>
    public void GiveLine(int giver, int receiver, int kind, GiveLine line) =>
        Note(giver, line.ToString(), kind, GiveText?.Invoke(line, giver, receiver, Thing(kind)) ?? string.Empty);

    /// <summary>
    /// A pickup or drop's line - the member and the thing's read name as its item.
    /// </summary>
    public void ReceiptLine(int member, Receipt receipt, int kind, int slot, int gold) =>
        Note(member, receipt.ToString(), kind, ReceiptText?.Invoke(receipt, member, Thing(kind), slot >= 0, gold) ?? string.Empty);

    /// <summary>
    /// A member's possessions taken away - handed to the party controls.
    /// </summary>
    public void ShowStolen(int member, int slot, int what)
    {
        // Steered is passed along so the controls can tell the steered member from the one robbed.
        _controls.ShowStolen(member, slot, what, Steered);
    }

    /// <summary>Wolf's <c>wf_set_weapon</c> (fight.cpp) wearing a returned weapon back (<see cref="ReturnedWeapon.Wear"/>).</summary>
    public void WearAgain(int member, int kind, int slot)
    {
        // A member slot with no party body is skipped.
        if (_party[member] is { } body)
        {
            ReturnedWeapon.Wear(body, member, kind, slot, _kinds, _objects.Attachments);
        }
    }

    /// <summary>The walk is Wolf's single-player client.</summary>
    public int PlayerIndex(int player) => 0;

    /// <summary>The walk is Wolf's single-player client - the local player is in the world.</summary>
    public bool LocalPlayerInWorld() => true;

    /// <summary>
    /// Wolf's SAY_award net consequence (there is no remote client in the walk).
    /// </summary>
    public void SendAward(int member, int amount) { }

    /// <summary>
    /// The award line - the member and the amount (<see cref="AwardText"/>).
    /// </summary>
    public void AwardLine(int member, int amount) =>
        Note(member, "Award", amount, AwardText?.Invoke(member, amount) ?? string.Empty);

    /// <inheritdoc />
    public bool ObjectExists(int tag) => _objects.Exists(ObjectRef.Of(tag).Index);

    /// <inheritdoc />
    public int Examine(int member, int tag, int key, out int level) => Rules.Examine(member, tag, key, out level);

    /// <inheritdoc />
    public void GetItem(int member, int slot, int how) => Deeds.GetItem(member, slot, how);

    /// <summary>
    /// The item-request variant of HitSwitch forwards the real slot. The trap variant above sends
    /// -1.
    /// </summary>
    void IItemRequestSeams.HitSwitch(int member, int tag, int slot, int power) => _hitSwitch(member, (uint)tag, slot, power);

    /// <summary>
    /// Wolf's SmashTheCrate - the strike window for the item-crate prop.
    /// </summary>
    public void SmashTheCrate(int member, int tag) => _fightDeeds.Use.StartSmash(member, tag);

    /// <summary>Wolf's <c>wf_disarm_trap</c> — the world's trap mechanics (<see cref="TrapRules.Disarm"/>).</summary>
    public int Disarm(int member, int tag, int practice)
    {
        // Practice is forwarded unchanged to the trap rules.
        return Rules.Disarm(member, tag, practice);
    }

    /// <summary>Wolf's <c>wf_set_off_trap</c> — the world's trap mechanics.</summary>
    public int SetOff(int member, int tag, int practice, int flags)
    {
        return Rules.SetOff(member, tag, flags);
    }

    /// <summary>Wolf's <c>inventory_load(player)</c> — the walk's summed possessions load.</summary>
    public int Load(int member)
    {
        // An empty member slot weighs 0.
        return _party[member] is { } body ? _inventory.Inventory.Load(body) : 0;
    }

    /// <summary>Wolf's <c>member.item[slot].id</c> — the inventory kind at a direct slot, 0 off the belt.</summary>
    public int ItemIn(int member, int slot) =>
        slot >= 0 && _party[member] is { } body && slot < body.Items.Length ? body.Items[slot].Id : 0;

    /// <summary>Wolf's <c>m.inventory_load = load</c> — the shared Carried write.</summary>
    public void StoreLoad(int member, int load)
    {
        if (_party[member] is { } body)
        {
            // The load is narrowed to short, so values outside its range wrap. For example, 40000
            // is stored as -25536.
            body.Carried = (short)load;
        }
    }

    /// <summary>The kind's category, 0 for a kind out of range.</summary>
    public int ItemType(int kind) =>
        kind > 0 && kind < _kinds.Count ? _kinds[kind].Category : 0;

    /// <summary>
    /// The world's drop placement - a prop's or monster's contents fall on the floor.
    /// </summary>
    public void Drop(int kind, Vec3 at, int radius, InventoryItem? instance) => World.Drop(kind, at, radius, instance);

    /// <summary>Wolf's bowstring sound - the walk has no sound device for it.</summary>
    public void BallGlow(int member) { }

    /// <summary>Wolf's CX_change_action - the walk has no cursor.</summary>
    public void ActionCursor(int member) { }

    /// <summary>The trap prop over an object tag, or null for a box that is not a trap.</summary>
    public Trap? TrapOn(int tag, ObjectIds ids)
    {
        // This is a linear scan that returns the first match, so if two traps map to one tag, the
        // earlier slot wins.
        foreach (Trap candidate in Traps)
        {
            if (ids.Tag(candidate.ObjectId) == tag)
            {
                return candidate;
            }
        }
        return null;
    }
}
