using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The avatar's idle pickup pass (<c>0x26900</c>): each move tick an
/// unheld item lying within the party member's reach radius that
/// ammo grabbing wants is taken.
///
/// Gold is always taken; ammunition, thrown weapons, and marked keys (7)
/// and gems (8) only when the member already carries that kind.
///
/// The objects come from the avatar's current grid cell and its eight
/// neighbours; the cell coordinates are only range-checked, never
/// wrapped.
/// </summary>
public sealed class AmmoGathering
{
    private ObjectGrid grid;
    private IAmmoSeams seams;

    private const uint ItemTag = 0x4000_0000u;
    private const uint HeldBit = 0x0200_0000u;
    private const short Gold = 12;
    private const short Ammunition = 2;
    private const short Weapon = 1;
    /// <summary>
    /// Same value as Weapon, but compared with WeaponKind rather than Category.
    /// </summary>
    private const short ThrownWeapon = 1;
    private const short Key = 7;
    private const short Gem = 8;

    public AmmoGathering(ObjectGrid grid, IAmmoSeams seams)
    {
        this.grid = grid;
        this.seams = seams;
    }

    /// <summary>
    /// One member's pickup sweep.
    /// </summary>
    public void Gather(int member, Vec3 at, float radius)
    {
        // While ramping, nothing is picked up on this tick.
        if (seams.Ramping)
        {
            return;
        }

        var (ax, ay) = ObjectGrid.CellOf(at);
        for (var cy = ay - 1; cy <= ay + 1; cy++)
        {
            for (var cx = ax - 1; cx <= ax + 1; cx++)
            {
                // The unsigned compare rejects both negative cells and cells past 95. This way an
                // edge cell simply skips its missing neighbours instead of wrapping to the far
                // side.
                if ((uint)cy >= 96u || (uint)cx >= 96u)
                {
                    continue;
                }

                for (var obj = grid.Head(cx, cy); obj is not null; obj = obj.GridNext)
                {
                    // Skips non-items, items already held, and items whose collision base lies
                    // outside the reach radius.
                    if ((obj.ObjectTag & ItemTag) == 0 || (obj.ObjectTag & HeldBit) != 0
                        || X87.Above(PartyOrders.Distance(at, obj.CollisionBase), radius))
                    {
                        continue;
                    }

                    var kind = seams.KindOf(obj);
                    // A kind of 0 or less has no item-kind row and is never taken.
                    if (kind > 0 && Wanted(member, kind))
                    {
                        seams.Take(member, obj.ObjectTag);
                    }
                }
            }
        }
    }

    private bool Wanted(int member, int kind)
    {
        var item = seams.Kind(kind);
        if (item.Category == Gold)
        {
            return true;
        }

        // Bit 4 marks a key or gem as collectable. An unmarked key or gem falls through to the
        // weapon and ammunition test, fails it, and is left lying.
        var mark = (item.Flags & (1 << 4)) != 0;
        if (mark && (item.Category is >= Key and <= Gem))
        {
            return seams.Carries(member, kind);
        }

        return ((item.Category == Weapon && item.WeaponKind == ThrownWeapon)
            || item.Category == Ammunition)
            && seams.Carries(member, kind);
    }
}
