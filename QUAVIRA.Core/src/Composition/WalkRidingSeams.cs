/*
 * Adapts the walk's world to the riding and flight interfaces. Landing calls PartyFlight.Toggle
 * with this object as its seams. The other members read creature objects, animations, inventory or
 * messages, or pass through to the mount seams. Lookups that find no world object, record or
 * message sink give 0, false or an empty string.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.PartyMovement;
namespace QUAVIRA.Core.Composition;

/// <summary>Riding/flight over the world — the mutations the turn machine drives between movement phases.</summary>
public sealed class WalkRidingSeams : IMountRiderSeams, IFlightSeams
{
    private WalkWorld _world;
    private IMountSeams _mounts;
    public WalkRidingSeams(WalkWorld w, IMountSeams mounts) { _world = w; _mounts = mounts; }

    /// <summary>A landing character.</summary>
    public void Land(int rider)
        => PartyFlight.Toggle(_world.Creatures, this, rider, 1);

    public bool HasAnimation(int creature, int sequence)
        => _world.Animations.HasAnimation(creature, sequence);

    /// <summary>
    /// Takes the first frame of the sequence from the creature's animation model, or 0 without a
    /// world object or model.
    /// </summary>
    public int FirstFrame(int creature, int sequence)
        => _world.World.CreatureObjects.TryGetValue(creature, out var o)
            && o.Animations is { } model
            ? model.Sequences[sequence].First : 0;

    /// <summary>
    /// Uses the frame motion's height for that frame, else twice the model lift; no world object
    /// gives 0.
    /// </summary>
    public float ModelHeight(int creature, int frame)
        => _world.World.CreatureObjects.TryGetValue(creature, out var o)
            ? (o.FrameMotion?.Height(frame) ?? (o.ModelLift * 2))
            : 0;

    public bool HasSaddle(int mount) => _mounts.HasSaddle(mount);

    public Vec3 AttachBase(int creature, int attach) => _mounts.AttachBase(creature, attach);

    public IReadOnlyList<int> Party => _world.World.Party;

    public int PlayerOf(int member) => _world.Creatures[member].Player;

    /// <summary>
    /// A member with no inventory record counts as lacking the trait.
    /// </summary>
    public bool HasTrait(int member, Trait trait) => _world.Inventory.Members[member]?.HasTrait(trait) ?? false;

    public string Name(int member) => _world.Messages?.Text.MyName(member) ?? "";

    public string Text(int line) => _world.Messages?.Text.SpokeLine(line) ?? "";

    public int ReadyAnimation(int member) => _world.Animations.ReadyAnimation(member, 0);

    public void PlayAnimation(int member, int sequence)
        => _world.Animations.PlayAnimation(member, sequence, -1, -1, -1);

    /// <summary>
    /// Does nothing when no message sink is set.
    /// </summary>
    public void Say(string line) => _world.Messages?.Line(line);
}
