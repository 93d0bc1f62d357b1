using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>One level's polymorph seam object: the polymorph, model-replacement, monster-removal and creature-clear seams all over the one `CreatureTable`, with the level-run's `MonsterPolymorph` and `MonsterModelReplacement` built over it (assemble, DATAFLOW-b2a5edbd73c05041).</summary>
/// <remarks>`_slots` holds the six avatars' positive handles one-to-one with the members; `_loaded` maps handles to their loads, and a removed handle's load is freed; `_heights` holds each body's loaded size, removed with it. The closure seams live in the object with their state as fields.</remarks>
public sealed class WalkPolymorphSeams : IPolymorphSeams, IModelReplacementSeams, IMonsterRemovalSeams, ICreatureClearSeams
{
    private readonly ModelTable _slots = new();
    private readonly Dictionary<uint, StartingBodyModel> _loaded = [];
    private readonly Dictionary<WorldObject, float> _heights = [];
    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly WalkClearSeams _clear;
    private readonly Func<int, PartyMember> _members;
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly Func<MemberModelRead, StartingBodyModel> _models;
    private readonly MonsterRemoval _removal;
    private uint _nextHandle;

    /// <summary>The level's polymorph over this seam object.</summary>
    public MonsterPolymorph Polymorph { get; }

    /// <summary>The level's model replacement over this seam object.</summary>
    public MonsterModelReplacement Replacement { get; }

    /// <summary>The dismount seam: the party's model-change dismount, handed the one bundle.</summary>
    public Action<int, int> Dismount { get; set; }

    /// <summary>The redress seam: the party's model change re-dress pass, handed the one bundle.</summary>
    public Action<int> Redress { get; set; }

    /// <summary>The follow seam: the party's carriership-changed follow pass, handed the one bundle.</summary>
    public Action<int> Follow { get; set; }

    public WalkPolymorphSeams(CreatureTable table, ObjectWorld world, WalkClearSeams clear,
        Func<int, PartyMember> members, IReadOnlyList<ItemKind> kinds, Func<MemberModelRead, StartingBodyModel> models)
    {
        _table = table;
        _world = world;
        _clear = clear;
        _members = members;
        _kinds = kinds;
        _models = models;
        // The removal shares the one _slots table, so the member handles filled just below are the
        // ones it sees.
        _removal = new(table, _slots, new int[6], this);
        // Members 0 to 5 take handles 1 to 6. Handles start at 1 and are never reused, so 0 always
        // means no handle. These first six have no entry in _loaded, so CreateBody on one gives an
        // empty body.
        for (int member = 0; member < 6; member++) _slots[ModelTable.MemberSlot(member)] = ++_nextHandle;
        // Built last, once the slots hold their handles, since both are handed this object as
        // their seams.
        Polymorph = new(table, this);
        Replacement = new(table, _slots, new(table, new WalkAppearanceSeams(table)), this);
    }

    /// <inheritdoc />
    public int MemberModel(int member) => _members(member) is { } record ? MemberForms.Model(record) : 0;

    /// <inheritdoc />
    public void RemoveModel(int mon) => _removal.RemoveModel(mon, false, true);

    /// <inheritdoc />
    public void ReplaceModel(int mon, int kind) => Replacement.Replace(mon, kind);

    /// <inheritdoc />
    public WorldObject ObjectOf(int mon) => _world.CreatureObjects.GetValueOrDefault(mon);

    /// <inheritdoc />
    public float ModelHeight(WorldObject body) => _heights.GetValueOrDefault(body);

    /// <inheritdoc />
    public void AddToObjectList(WorldObject body, Vec3 place) => _world.Grid.Add(body, place);

    /// <inheritdoc />
    public void Dress(int member) => Redress?.Invoke(member);

    /// <summary>The refresh pass: re-read the record's current portrait (ReadPortrait, DATAFLOW-b0c6e940707f026d).</summary>
    public void ReadPortrait(int member)
    {
        if (_members(member) is { } record) record.Portrait = MemberForms.Portrait(record);
    }

    /// <summary>The refresh pass's portrait snap (SnapPicture, DATAFLOW-b0c6e940707f026d): nothing to snap here.</summary>
    public void SnapPicture(int member)
    {
    }

    /// <summary>The loop step that follows (UpdateCardCycle, DATAFLOW-b0c6e940707f026d): no card cycle runs here.</summary>
    public void UpdateCardCycle()
    {
    }

    /// <summary>The follow pass for an avatar: the carriership-changed pass the party does on its avatar's every model change (SetGraphObject, DATAFLOW-b0c6e940707f026d).</summary>
    public void SetGraphObject(int mon) => Follow?.Invoke(mon);

    /// <remarks>The load bundle comes whole from the harness, read as the avatar's record reads now (LoadModel).</remarks>
    public void LoadModel(int mon, int slot)
    {
        // Every load takes a fresh handle. The slot's previous handle is not freed here; it stays
        // in _loaded until FreeModel removes it.
        uint handle = ++_nextHandle;
        // A member with no record is loaded as not in robes.
        _loaded[handle] = _models(new(mon, MemberModel(mon),
            _members(mon) is { } record && MemberForms.InRobes(record, _kinds), true));
        _slots[slot] = handle;
    }

    /// <summary>ChangeModel: the record's current now-look bundle replaces the member's load (ChangeModel, DATAFLOW-b0c6e940707f026d).</summary>
    public void ChangeModel(int member)
    {
        // The replacement loads the body's model and splices the meshes into it, so no ground-face or extent table is carried.
        if (_members(member) is not { } record) return;
        int slot = ModelTable.MemberSlot(member);
        // A slot never assigned holds 0, which has no load to drop.
        uint old = _slots[slot];
        // The old load is dropped before the new one is added, so the member keeps at most one
        // load through this path.
        if (old != 0) _loaded.Remove(old);
        uint handle = ++_nextHandle;
        // _models may return null; every read below falls back to zero or null.
        StartingBodyModel loaded = _loaded[handle] = _models(new(member, MemberForms.SheetModel(record),
            MemberForms.InRobes(record, _kinds), false));
        // The slot takes the new handle even when the creature has no body yet; only the body's
        // copied fields wait on one.
        _slots[slot] = handle;
        WorldObject body = ObjectOf(member);
        if (body == null) return;
        // Mirrors CreateBody's fields, but Parts and the polygon groups keep what the body was
        // created with.
        body.ModelLift = loaded?.ModelLift ?? 0f;
        body.ModelRadius = loaded?.ModelRadius ?? 0f;
        body.Sequences = LevelLoad.Sequences(loaded?.Animations);
        body.Animations = loaded?.Animations;
        body.Attachments = loaded?.Attachments;
        body.FrameMotion = loaded?.FrameMotion;
        // The height is re-keyed on the same body, so ModelHeight gives the new load's size.
        _heights[body] = loaded?.Height ?? 0f;
    }

    /// <summary>Rotate objects (LoadRotationObjects): no-op in the startup wiring.</summary>
    public void LoadRotationObjects(int mon)
    {
    }

    /// <summary>CreateObject's tail: the body from the handle's loaded size and load; a handle with no load gives an empty body.</summary>
    public WorldObject CreateBody(uint model)
    {
        // An unknown handle gives null, so the body gets zero lift, radius and height, no parts
        // and no eye parts.
        StartingBodyModel loaded = _loaded.GetValueOrDefault(model);
        var body = new WorldObject
        {
            ModelLift = loaded?.ModelLift ?? 0f,
            ModelRadius = loaded?.ModelRadius ?? 0f,
            TileX = -1, // the address opens the occupant slot unassigned
            Sequences = LevelLoad.Sequences(loaded?.Animations),
            Animations = loaded?.Animations,
            Attachments = loaded?.Attachments,
            FrameMotion = loaded?.FrameMotion,
            Parts = new WorldObject[LevelLoad.PartsOf(loaded?.Attachments)],
        };
        body.CreatePolygonGroups(loaded?.EyeParts ?? 0, false);
        // Heights are keyed by the body object itself and only dropped by FreeObject.
        _heights[body] = loaded?.Height ?? 0f;
        return body;
    }

    /// <summary>FreeObject: remove the body's height registration, then free the creature's object (clear, DATAFLOW-b0c6e940707f026d).</summary>
    public void FreeObject(int mon)
    {
        // The body is looked up through ObjectOf before the clear seam runs, so its height entry
        // can be dropped.
        if (ObjectOf(mon) is { } body) _heights.Remove(body);
        _clear.FreeObject(mon);
    }

    /// <summary>SetObject: the body's creature back-reference points at the creature's slot, and the body becomes the creature's object.</summary>
    public void SetObject(int mon, WorldObject body)
    {
        // The back-reference is set before the body is registered as the creature's object.
        body.Creature = _table[mon];
        _world.CreatureObjects[mon] = body;
    }

    /// <summary>Pop the riding connection and show the mount standing again (DismountRider, DATAFLOW-b0c6e940707f026d).</summary>
    public void DismountRider(int mon, int mount) => Dismount?.Invoke(mon, mount);

    /// <summary>Free the loaded creature file (FreeModelFile).</summary>
    public void FreeModel(uint handle) => _loaded.Remove(handle);

    /// <summary>Cancel every effect on the member (RemoveAllEnchantments, DATAFLOW-b0c6e940707f026d): a change of form never removes the member, so reaching this is an error.</summary>
    public void RemoveAllEnchantments(int member) =>
        throw new InvalidOperationException("a change of form does not remove the member");

    /// <summary>Stop and clear the member's talk aloud (FreePartyTalk, DATAFLOW-b0c6e940707f026d): an error, as RemoveAllEnchantments.</summary>
    public void FreePartyTalk(int member) =>
        throw new InvalidOperationException("a change of form does not remove the member");

    /// <summary>Delete the creature's hold triggers (DeleteHoldTriggers, DATAFLOW-b0c6e940707f026d).</summary>
    public void DeleteHoldTriggers(int mon) => _clear.DeleteHoldTriggers(mon);

    /// <summary>NPC done (NpcDone, DATAFLOW-b0c6e940707f026d).</summary>
    public void NpcDone(int mon) => _clear.NpcDone(mon);

    /// <summary>The creatures with a script still running (ActiveNpcModels, DATAFLOW-b0c6e940707f026d).</summary>
    public List<int> ActiveNpcs => _clear.ActiveNpcs;

    /// <summary>Clear the creature's attack queue (ClearAttackQueue, DATAFLOW-b0c6e940707f026d).</summary>
    public void ClearAttackQueue(int mon) => _clear.ClearAttackQueue(mon);

    /// <summary>Free the body's attachment objects (FreeAttachedObjects, DATAFLOW-b0c6e940707f026d).</summary>
    public void FreeAttachments(int mon) => _clear.FreeAttachments(mon);

    /// <summary>Remove the body from the object list (RemoveObject, DATAFLOW-b0c6e940707f026d).</summary>
    public void RemoveFromObjectList(WorldObject body, Vec3 place) => _clear.RemoveFromObjectList(body, place);

    /// <summary>Free the body's registry links (FreeObject's link pass, DATAFLOW-b0c6e940707f026d).</summary>
    public void RemoveFromRegistry(WorldObject body) => _clear.RemoveFromRegistry(body);

    /// <summary>Proximal enchantment creature (ClearCurrentProximalCreature, DATAFLOW-b0c6e940707f026d).</summary>
    public uint Target => _clear.Target;

    public void ClearTarget() => _clear.ClearTarget();
}
