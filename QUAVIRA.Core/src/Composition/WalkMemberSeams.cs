using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The party-member updater's seams (<see cref="IMemberWorldSeams"/>) the walk's members carry: the
/// creature-update helpers (<see cref="WalkCreatureSeams"/>) and the member-scope points the
/// composition wires. Every frame device and cause stays the composition's.
/// </summary>
public sealed class WalkMemberSeams : IMemberWorldSeams, ICreatureWorldSeams
{
    /// <summary>
    /// Returned for every member, since all members belong to the one local player.
    /// </summary>
    const int SinglePlayer = 0;
    /// <summary>
    /// The not-asked flag passed to ReadyAnimation, per the ready_idle call it stands for.
    /// </summary>
    const int IdleAsked = 0;
    /// <summary>
    /// Fills the three trailing animation arguments in ReadyIdle.
    /// </summary>
    const int NothingAfter = -1;

    /// <summary>
    /// The creature helpers back every ICreatureWorldSeams member below.
    /// </summary>
    readonly WalkCreatureSeams _creature;
    readonly PartyMotion _motion;
    readonly Func<int, bool> _march;
    readonly Func<WalkClicks?> _clicks;
    readonly Action<int> _holdTrigger;
    readonly IAnimationSets _animations;
    /// <summary>
    /// Fetched on every call rather than stored, so CharacterUpkeep and ActionInvalid always use
    /// the current upkeep pass.
    /// </summary>
    readonly Func<MemberUpkeep> _upkeep;
    readonly Simulation _simulation;

    /// <param name="creature">The creature-update helpers (<see cref="ICreatureWorldSeams"/>).</param>
    /// <param name="motion">The party-motion walking port's inputs (the ready-look threading).</param>
    /// <param name="march">Whether the member follows the direction command (Wolf's auto-run flag).</param>
    /// <param name="clicks">The clicks when the composition has the input driver.</param>
    /// <param name="holdTrigger">The held member's trigger hook.</param>
    /// <param name="animations">The animation sets' gestures and ready-idle.</param>
    /// <param name="upkeep">The member upkeep pass (Wolf's <c>character_related</c>).</param>
    /// <param name="simulation">The day-clock and the since-creation clock.</param>
    public WalkMemberSeams(WalkCreatureSeams creature, PartyMotion motion, Func<int, bool> march,
        Func<WalkClicks?> clicks, Action<int> holdTrigger, IAnimationSets animations, Func<MemberUpkeep> upkeep, Simulation simulation)
    {
        // The wrapped delegates are stored without null checks. _clicks may return null, and the
        // callers below skip the orders when it does.
        _creature = creature;
        _motion = motion;
        _march = march;
        _clicks = clicks;
        _holdTrigger = holdTrigger;
        _animations = animations;
        _upkeep = upkeep;
        _simulation = simulation;
    }

    /// <summary>Wolf's method 7 (<c>character_related</c>) — the upkeep pass's member call.</summary>
    public void CharacterUpkeep(int member) =>
        _upkeep().Run(member, _simulation.Clock.Hhmm, _simulation.FletchTick, _simulation.Clock.SecondsElapsed);

    /// <summary>A held member's let-go - the composition wires it; unset, nothing else happens.</summary>
    public Action<int>? LatchLetGo { get; set; }

    /// <inheritdoc />
    /// <summary>
    /// A held member told to let go when the latch lost its pull.
    /// </summary>
    public void LatchTold(int member) => LatchLetGo?.Invoke(member);

    /// <summary>Wolf's method 3 (<c>update_character_march</c>) in the walk's single-player role — auto-run follows the direction command.</summary>
    public bool March(int member) => _march(member);

    /// <summary>Wolf's method 1 (<c>update_character_orders</c>, physics.cpp): the orders are consumed at the member's turn.</summary>
    public void ExecuteOrders(int member) => _clicks()?.ExecuteOrders(member);

    /// <summary>Wolf's method 2 (<c>update_character_follows</c>): the queue is consulted for the next leader's turns.</summary>
    public void FollowOrders(int member) => _clicks()?.FollowOrders(member);

    /// <summary>Wolf's method 4 (<c>update_character_walking</c>) — the shared walking port, fed the member's ready-look form.</summary>
    public WalkMove? WalkOrdered(int member, int sub, bool headChanged)
    {
        // Ready-look is kept per member in the party motion. The walker may change it by ref, and
        // it is written back so the next frame starts from the new value.
        int readyLook = _motion.ReadyLook[member];
        // headChanged is passed to the walker as 1 or 0.
        WalkMove? move = _creature.Walker.UpdateOrdered(member, sub, _creature.Frame.Walk, headChanged ? 1 : 0, ref readyLook);
        // Writing back after the call keeps the stored value and the walker's in step even when no
        // move results.
        _motion.ReadyLook[member] = readyLook;
        return move;
    }

    /// <summary>Wolf's method 5 (<c>update_character_moving</c>): the walking port's pass through the clipping gate and the commit.</summary>
    public int MoveOrdered(WalkMove move) => _creature.Move(move).Item1;

    /// <summary>The walk character is local.</summary>
    public int PlayerIndex(int member) => SinglePlayer;

    /// <summary>Whether the member's action is invalid, per the upkeep pass.</summary>
    public bool ActionInvalid(int member) => _upkeep().Invalid(member) != 0;

    /// <summary>Wolf's <c>perform_deed</c> acknowledgment (<c>Max_check(amon[mon].action == ACT_USING)</c>).</summary>
    public void DeedTold(int member, DeedAck ack)
    {
        // Only the Use acknowledgment is forwarded; every other ack is dropped here.
        if (ack == DeedAck.Use)
        {
            UseTold?.Invoke(member);
        }
    }

    /// <summary>
    /// A member told to use (<see cref="DeedAck.Use"/>). Unset, the acknowledgment is absent.
    /// </summary>
    public Action<int>? UseTold { get; set; }

    /// <summary>Wolf's <c>ready_idle</c> (<c>animation_ready_sequence(mon, FALSE)</c>).</summary>
    public void ReadyIdle(int member) => _animations.PlayAnimation(member,
        _animations.ReadyAnimation(member, IdleAsked), NothingAfter, NothingAfter, NothingAfter);

    /// <inheritdoc />
    public void OrdersCleared(int member) { }

    /// <inheritdoc />
    /// <remarks>Wolf's drag pull (<c>Setup_Prop_Move(obj, move_mode, true, false, false)</c>).</remarks>
    public Action<int, int>? Drag { get; set; }

    /// <inheritdoc />
    public void DragProp(int member, int prop) => Drag?.Invoke(member, prop);

    /// <inheritdoc />
    /// <remarks>The NPCs' noticing of a member - the composition wires it.</remarks>
    public Action<int>? NpcsNoticing { get; set; }

    /// <inheritdoc />
    public void NpcsNotice(int member) => NpcsNoticing?.Invoke(member);

    /// <inheritdoc />
    /// <remarks>Wolf's <c>Hold_Object_Triggers</c> — the shared hold tick.</remarks>
    public void HoldTrigger(int member) => _holdTrigger(member);
    /// <inheritdoc />
    public bool SensePhysics(int sub) => _creature.SensePhysics(sub);

    /// <inheritdoc />
    public WalkMove? Walk(int mon, int sub, bool headChanged) => _creature.Walk(mon, sub, headChanged);
    /// <inheritdoc />
    public bool CanSee(int mon, int target) => _creature.CanSee(mon, target);

    /// <inheritdoc />
    public (int Mode, int Animation) Move(WalkMove move) => _creature.Move(move);
    /// <inheritdoc />
    public void NetState(int mon) => _creature.NetState(mon);
    /// <inheritdoc />
    public void NetAfflictions(int mon) => _creature.NetAfflictions(mon);
    /// <inheritdoc />
    public void NetFade(int mon) => _creature.NetFade(mon);
    /// <inheritdoc />
    public void NetPush() => _creature.NetPush();
    /// <inheritdoc />
    public int DyingAnimation(int mon) => _creature.DyingAnimation(mon);
    /// <inheritdoc />
    public void Eyes(int mon, int frame) => _creature.Eyes(mon, frame);
    /// <inheritdoc />
    public void Shadow(int mon) => _creature.Shadow(mon);
    /// <inheritdoc />
    public void VanishRemove(int mon) => _creature.VanishRemove(mon);
    /// <inheritdoc />
    public void Bubbles(int mon) => _creature.Bubbles(mon);
    /// <inheritdoc />
    public void PushedObjects() => _creature.PushedObjects();
    /// <inheritdoc />
    public void MountFollows(int mon, int mount) => _creature.MountFollows(mon, mount);
    /// <inheritdoc />
    public void PathDropped(int mon) => _creature.PathDropped(mon);
    /// <inheritdoc />
    public bool NpcSees(int mon, int leader) => _creature.NpcSees(mon, leader);

    /// <inheritdoc />
    public void NpcGreets(int mon, int leader) => _creature.NpcGreets(mon, leader);
    /// <inheritdoc />
    public void Land(int mon) => _creature.Land(mon);
}
