namespace QUAVIRA.Core.Composition;

using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.World;

/// <summary>The walking party's pointing and order seams: clicks, orders, prop facts and
/// the members' deeds.</summary>
public sealed class WalkClicks : ITargetActionSeams, QUAVIRA.Core.PartyMovement.IOrderSeams
{
    /// <summary>
    /// The level's special switch is looked up by this id through the world's id table;
    /// SpecialSwitchTag reads 0 when the table has no entry for it.
    /// </summary>
    private const int SpecialSwitchId = 100030;

    /// <summary>The slot part of a target word.</summary>
    private const uint SlotMask = 0xFFFFu;
    /// <summary>The ready modes of fighting, item use and spell aiming.</summary>
    public const int FightReadyMode = 21;
    public const int UseItemReadyMode = 17;
    public const int SpellReadyMode = 16;

    private readonly WalkEvents _events;
    private readonly Party _party;
    private readonly WalkLevel _level;
    private readonly WorldMover _mover;
    private readonly IReadOnlyDictionary<int, StartingProp> _props;
    private readonly int _spoke;
    private readonly QUAVIRA.Core.PartyMovement.PartyOrders _orders;
    private readonly TargetAction _action;
    private readonly CreatureTable _creatures;
    private readonly QUAVIRA.Core.PartyMovement.PartyMotion _motion;
    private readonly CreatureDecisions _decisions;
    /// <summary>
    /// The arrays are held, not copied, so the owner's later writes show up in Facts and ReadyMode.
    /// </summary>
    private readonly int[] _readyModes;
    private readonly int[] _readyData;
    private readonly SpellOrder _spells;
    private readonly ItemRequests _requests;
    private ClickWorld? _world;
    private CreatureClick? _creatureClick;

    public int Steered { get; set; }

    public WalkClicks(
        WalkEvents events, StartingGame start, QUAVIRA.Core.World.GameState state,
        WalkLevel level, QUAVIRA.Core.Physics.WorldMover mover,
        CreatureDecisions decisions, int[] readyModes, int[] readyData,
        ItemRequests requests, QUAVIRA.Core.Sound.SoundCues sounds,
        ChestActions chests)
    {
        Chests = chests;
        Sounds = sounds;
        var creatures = state.Creatures;
        var world = state.World;
        var party = state.Party;
        var motion = state.Motion;
        _requests = requests;
        _readyData = readyData;
        _spells = new SpellOrder(motion, creatures);
        _creatures = creatures;
        _motion = motion;
        _decisions = decisions;
        _readyModes = readyModes;
        _events = events;
        _party = party;
        _level = level;
        _mover = mover;
        _props = start.Props;
        _spoke = start.Spoke;
        // Steered starts at the start's value and can be changed afterwards.
        Steered = start.Steered;
        // Both are built after every field is set, because each is handed this object as its
        // seams.
        _orders = new QUAVIRA.Core.PartyMovement.PartyOrders(world, motion, this);
        _action = new QUAVIRA.Core.Events.TargetAction(creatures, this);
    }

    /// <summary>
    /// A zero target does nothing. Otherwise the steered member acts with how 0.
    /// </summary>
    public void Click(uint target)
    {
        // WW_Core_TargetAction_FromClick: only with a target — the on-demand drop brings none.
        if (target != 0) _action.Act(Steered, target, 0);
    }

    public void Click(int member, uint target, int how) => _action.Act(member, target, how);

    public void ExecuteOrders(int member)
    {
        _orders.Execute(member, Facts(member));
    }

    public void FollowOrders(int member) =>
        _orders.Follow(member, Facts(member));

    /// <summary>The party-state facts the seams derive.</summary>
    private QUAVIRA.Core.PartyMovement.OrderFacts Facts(int member)
    {
        // OwnedHere and FollowsHere are always true here, and the level is the start's Spoke, fixed
        // at construction. The ready arrays must hold an entry for every member index passed in.
        return new(OwnedHere: true, Spoke: _spoke, _readyModes[member], _readyData[member],
            FollowsHere: true);
    }

    /// <summary>The order-held flag of a party member; never held here.</summary>
    public bool ActionLocked(int member) => false;

    /// <summary>A party member's ready mode.</summary>
    public int ReadyMode(int member) => _readyModes[member];

    /// <summary>The shot camera's lift behaviour hook; nothing to do here.</summary>
    public void CameraBehaviour(int targetSlot)
    {
    }

    /// <summary>The prop rules: a prop's kind, kind2, and mass bits.</summary>
    QUAVIRA.Core.PartyMovement.PropKind? ITargetActionSeams.Prop(int objectSlot)
    {
        // A slot with no starting prop reads as no prop at all.
        if (!_props.TryGetValue(objectSlot, out var prop)) return null;
        return new(prop.Kind, prop.Kind2, prop.MassBits);
    }

    /// <summary>The chest left-click seam (<c>ChestActions.Click</c>'s dialog); exposed so
    /// the dialog outcomes are testable and because it is a narrow seam of its own.</summary>
    public ChestActions Chests { get; }

    /// <summary>
    /// The whole target word is passed on, not just its slot part.
    /// </summary>
    public bool ChestSpell(int member, uint target) => Chests.Click(member, (int)target);

    /// <summary>The right-click inspect text (<c>PartyMember.RequestInspect</c>; filled by
    /// <c>TextActions.InspectAsync</c> on its task).</summary>
    public void Inspect(int member, uint target) => _requests.Inspect(member, (int)target);

    /// <summary>The switch's use text (<c>PartyMember.RequestHitSwitch</c>; filled by
    /// <c>TextActions.HitSwitchAsync</c> on its task).</summary>
    public void HitSwitch(int member, uint target) => _requests.HitSwitch(member, (int)target);

    /// <summary>Gives a member an order through the party orders.</summary>
    public void Order(QUAVIRA.Core.PartyMovement.OrderType type, int member, uint target)
    {
        // Mount, Take and LatchProp have their own entry points. Every other order type goes
        // through GiveUse with its type.
        switch (type)
        {
            case QUAVIRA.Core.PartyMovement.OrderType.Mount:
                _orders.GiveMount(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderType.Take:
                _orders.GiveTake(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderType.LatchProp:
                _orders.GiveLatchProp(member, target);
                break;
            default:
                _orders.GiveUse(member, type, target);
                break;
        }
    }

    public bool InTouch(int member, uint target, int reach) =>
        _orders.InTouch(member, target, reach, false);

    /// <summary>The creature-target action; runs only once the screen wiring is set.</summary>
    public void CreatureAction(int member, uint target, int how) =>
        _creatureClick?.Act(member, (int)(target & SlotMask), target, how);

    public QUAVIRA.Core.Sound.SoundCues Sounds { get; }

    /// <summary>The screen wiring for pointing commands; setting it rebuilds the creature click.</summary>
    public ClickWorld? World
    {
        get => _world;
        set
        {
            _world = value;
            // A null world also clears the creature click, so CreatureAction does nothing until
            // wiring is set again. Sounds is rebound to read this object's cues whenever it is
            // called.
            _creatureClick = value is null ? null : new CreatureClick(_creatures,
                new WalkCreatureClickSeams(_motion, _party, _decisions, _orders, _spells,
                    new QUAVIRA.Core.PartyMovement.DeedRequests(_motion, _creatures),
                    value with { Sounds = () => this.Sounds }));
        }
    }

    /// <summary>Order seams: the member's pack item ids and the live prop facts.</summary>
    public int ItemInSlot(int member, int slot) => _party[member]?.ItemIdAt(slot) ?? 0;

    (int Object, QUAVIRA.Core.PartyMovement.PropKind? State) QUAVIRA.Core.PartyMovement.IOrderSeams.Prop(int slot)
    {
        // A slot with no starting prop gives record 0 and no kind.
        if (!_props.TryGetValue(slot, out var prop)) return (0, null);
        return (prop.Record, new QUAVIRA.Core.PartyMovement.PropKind(prop.Kind, prop.Kind2, prop.MassBits));
    }

    /// <summary>The level's special switch tag; 0 when the id is missing.</summary>
    public uint SpecialSwitchTag()
    {
        // Only a missing id is turned into 0; any other failure from the lookup still throws.
        try { return (uint)_events.World.Ids.Tag(SpecialSwitchId); }
        catch (IndexOutOfRangeException) { return 0; }
    }

    /// <summary>Order-deed seams; screens shells (fountain/mount/give/latch) via the optional
    /// shell callbacks so their own boxes exist in one place.</summary>
    public void Do(QUAVIRA.Core.PartyMovement.OrderDeed deed, int member, uint target, int extra)
    {
        // A deed with no case here is ignored. A shell deed whose callback is unset is dropped
        // without notice.
        switch (deed)
        {
            case QUAVIRA.Core.PartyMovement.OrderDeed.TakeItem:
                _requests.RequestItem(member, (int)target, extra);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.Inspect:
                Inspect(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.HitSwitch:
                HitSwitch(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.Fountain:
                Fountain?.Invoke(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.Mount:
                Mount?.Invoke(member, target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.GiveItem:
                Give?.Invoke(member, target, extra);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.Smash:
                _requests.Smash(member, (int)target);
                break;
            case QUAVIRA.Core.PartyMovement.OrderDeed.Latch:
                Latch?.Invoke(member, target);
                break;
        }
    }

    public Action<int, uint>? Latch { get; set; }
    public Action<int, uint>? Mount { get; set; }
    public Action<int, uint, int>? Give { get; set; }
    public Action<int, uint>? Fountain { get; set; }

    /// <summary>
    /// Talk and OrdersTold have nothing to do in the walking party.
    /// </summary>
    public void Talk(int member, int message) { }
    public void OrdersTold(int member) { }

    public ILevelAreas Areas => _level;
    public bool IsOpen(int area, Vec3 point) => _level.Area(area).IsOpenAt(point);

    /// <summary>The floor.</summary>
    public IGround Ground => _mover;

    public Func<Vec3, Vec3, Vec3>? OrderLine { get; set; }

    /// <summary>
    /// With no OrderLine set, the segment end is taken as the hit, as if nothing lay in between.
    /// </summary>
    public Vec3 CameraHit(Vec3 from, Vec3 to) => OrderLine?.Invoke(from, to) ?? to;

    /// <summary>The object's rider seat (attach point 24), if its model has one.</summary>
    private const int RiderAttach = 24;
    /// <summary>
    /// The result is null when the object has no attachment table or its table lacks the rider
    /// seat.
    /// </summary>
    public Vec3? AttachPoint(QUAVIRA.Core.Physics.WorldObject creature)
    {
        var table = creature.Attachments;
        return table != null && table.Has(RiderAttach)
            ? table.PointOf(creature, RiderAttach) : null;
    }
}

/// <summary>The screen wiring for pointing commands.</summary>
public sealed record ClickWorld(
    PartyControls Controls, Func<int> SafeMode, uint[] MindBits,
    WalkNpcTalk Npcs, MemberLexicon Lexicon, SpellRules Spells,
    Simulation Simulation, Func<QUAVIRA.Core.Sound.SoundCues> Sounds)
{
    /// <summary>A member's talk through their creature model.</summary>
    public Action<int, int, string>? MemberTalk { get; init; }

    /// <summary>A member's name.</summary>
    public Func<int, string>? Name { get; init; }
}
