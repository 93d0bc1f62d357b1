using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The mounting beat's physical substance for the headless walk: a mount's whole company is
/// pulled off the grid and put back, its bodies synced before the beat, and the seats, riders
/// and saddle points read from the mount records and the bodies' attachments.
/// </summary>
public sealed class WalkMountSeams(ObjectWorld world, MountTable mounts, Action<int> syncBody) : IMountSeams
{
    /// <summary>The attachment point a saddle hangs on.</summary>
    private const int SaddleAttach = 24;

    /// <summary>
    /// These take the position explicitly, so the caller chooses the cell to unlist from or list
    /// at.
    /// </summary>
    public void Unlist(WorldObject body, Vec3 at) => world.Grid.Remove(body, at);
    public void List(WorldObject body, Vec3 at) => world.Grid.Add(body, at);
    /// <summary>
    /// Called before the beat so the body matches the monster.
    /// </summary>
    public void Prepare(int monster) => syncBody(monster);
    /// <summary>
    /// The slot must be a valid mount record index.
    /// </summary>
    public int Seats(int slot) => mounts.Records[slot].Seats;
    /// <summary>
    /// The seat must be below the record's Seats.
    /// </summary>
    public int Rider(int slot, int seat) => mounts.Records[slot].Riders[seat];
    public bool RidersFollowTurns(int slot) => mounts.Records[slot].FollowTurns != 0;

    /// <summary>
    /// No body or no attachment set means no saddle.
    /// </summary>
    public bool HasSaddle(int monster) => Body(monster)?.Attachments is { } a && a.Has(SaddleAttach);

    /// <summary><c>CDMonsterMount</c>'s levels: a mount's attachment point
    /// (<c>GetModelEntryPoint</c>); the body's base (the monster's feet) when nothing is
    /// attached, zero without a body.</summary>
    public Vec3 AttachBase(int monster, int attach) =>
        Body(monster) is { Attachments: { } set } body ? set.PointOf(body, attach) : Body(monster)?.Position ?? default;

    /// <summary>The headless walk draws no model, so a turn changes nothing here.</summary>
    public void Turn(int monster, int heading)
    {
    }

    /// <summary>
    /// A monster without a world object gives null.
    /// </summary>
    private WorldObject? Body(int monster) => world.CreatureObjects.TryGetValue(monster, out var body) ? body : null;
}
