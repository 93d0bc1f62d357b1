using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Swaps the rider of a mount: the old rider leaves the mount, loses its
/// riding flag and takes back its own model height; the new rider is added
/// to the mount, seated and stops walking.
/// </summary>
public sealed class RiderSwap
{
    private readonly CreatureTable _table;
    private readonly IRiderSwapSeams _seams;
    private const int NoSeat = -1;

    public RiderSwap(CreatureTable table, IRiderSwapSeams seams)
    {
        _table = table;
        _seams = seams;
    }

    public void Swap(int from, int to)
    {
        var rider = _table[from];
        // The mount must be read before Riding is reset below, or it would come back as NoSeat.
        int mount = rider.Riding;
        // Removal happens only when the mount's Mount field holds a seat.
        if (_table[mount].Mount != NoSeat) _seams.RemoveFromMount(from, mount);
        // Clears bit 0x8 and leaves the other AI flags untouched.
        rider.AiFlags &= ~0x8;
        rider.Riding = NoSeat;
        rider.Height = _seams.ModelHeight(from);
        // If no seat is found, the new rider is neither adjusted nor stopped. The old rider's
        // cleared state is not restored.
        if (_seams.AddToMount(to, mount) == NoSeat) return;
        _seams.AdjustRider(to, mount);
        _seams.EndWalk(to);
    }
}
