using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

public sealed partial class WalkWorld
{
    /// <summary>Each party member's inventory.</summary>
    public WalkInventory Inventory { get; }

    /// <summary>Requests of action items into the world.</summary>
    public ItemRequests Requests { get; }

    /// <summary>Side effects of reading, drinking, and picking things up.</summary>
    public ItemUse ItemUse { get; }

    /// <summary>The lines shown for item use.</summary>
    public WalkItemUse ItemUseLines { get; }

    /// <summary>Let go of a member's touch target, so actions resume.</summary>
    public void LetGoTarget(int member) => _decisions.SetTarget(member, -1, 0);

    public CreatureTable Creatures => _roster;

    /// <summary>The live world: objects placed from the level's records, dynamic objects, and the
    /// object grid.</summary>
    public ObjectWorld World { get; }

    /// <summary>Who may change the world: a single player, or the controller of a network game.</summary>
    internal bool OwnsTheWorld => !_net.MultiPlayer || _net.Controller;

    public PartyMotion Motion { get; }

    /// <summary>The partywide body values. One body for the party.</summary>
    public BodyInertia Body { get; }

    /// <summary>The game's camera.</summary>
    public CameraState Camera { get; }

    /// <summary>Sight from one creature to another.</summary>
    private int ViewLine(int from, int to)
    {
        // A property cannot be passed by ref, so the target's collision base goes through a local
        // before LevelLine gets it.
        var target = World.CreatureObjects[to].CollisionBase;
        return _creatureSeams.LevelLine(World.CreatureObjects[from].CollisionBase, ref target);
    }

    /// <summary>An NPC leaves: every reply lock open now is kept with its opener across the
    /// bookkeeping's leaving.</summary>
    private void NpcLeavesAll(int npc)
    {
        // The fight book holds each reply's lock and opener while the bookkeeping's NpcLeavesAll
        // runs. The copy in must come before that call and the copy back after it. ReplyOpen and
        // ReplyFrom must be at least as long as the replies.
        var book = Fight.Book;
        var replies = Npcs.Messages.Replies;
        for (var r = 0; r < replies.Length; r++) { book.ReplyOpen[r] = replies[r].Waiting; book.ReplyFrom[r] = replies[r].Npc; }
        Deeds.Bookkeeping.NpcLeavesAll(npc);
        // Only the lock comes back, so whatever the bookkeeping left in ReplyOpen becomes each
        // reply's Waiting.
        for (var r = 0; r < replies.Length; r++) replies[r].Waiting = book.ReplyOpen[r];
    }

    /// <summary>A creature's body at its middle.</summary>
    private static Vec3 Chest(Creature c)
    {
        var p = c.Position;
        // Three quarters of the height above the feet: height 80 at Y 10 gives Y 70.
        p.Y = c.Position.Y + c.Height * 0.75f;
        return p;
    }

    /// <summary>Where an item is dropped: a lifted one sits overhead at the model's lift,
    /// anything else on the creature's feet.</summary>
    private Vec3 DropPlace(int member, bool lifted)
    {
        var creature = _roster[member];
        // An unlifted drop is the creature's own position, unchanged.
        if (!lifted) return creature.Position;
        var place = creature.Position;
        // The creature object's lift is added to the feet: feet at Y 40 with a lift of 64 give Y
        // 104.
        place.Y = creature.Position.Y + World.CreatureObjects[member].ModelLift;
        return place;
    }
}
