using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Chain lightning: a blast that forks to the creatures near its end.
/// </summary>
/// <remarks>
/// The forks reach <see cref="ForkReach"/> from the blast's end, searched through
/// the nine grid cells around it, and skip the blast's owner and target.
/// </remarks>
public sealed class ChainLightning
{
    private const float ForkReach = 2048f;
    private const int Lightning = 2;
    private const short ForkFlags = 0x1;
    private const int LastCell = 0x60;

    private readonly CreatureTable _creatures;
    private readonly ObjectWorld _world;
    private readonly IEffectSeams _seams;

    public ChainLightning(CreatureTable creatures, ObjectWorld world, IEffectSeams seams)
    {
        _creatures = creatures;
        _world = world;
        _seams = seams;
    }

    /// <summary>The blast, and its forks around its end.</summary>
    public void Start(Vec3 from, Vec3 to, int owner, int target, int spell, short flags)
    {
        // The main blast starts before any fork, and each fork is an effect of its own.
        _seams.StartEffect(Lightning, from, to, owner, target, spell, flags);

        var (cx, cz) = ObjectGrid.CellOf(to);
        // Searches the nine cells around the end, less those outside 0 to LastCell, so an end at
        // the grid's edge searches fewer cells.
        for (var gz = cz - 1; gz <= cz + 1; gz++)
        {
            if (gz is < 0 or > LastCell)
            {
                continue;
            }
            for (var gx = cx - 1; gx <= cx + 1; gx++)
            {
                if (gx is < 0 or > LastCell)
                {
                    continue;
                }
                for (var o = _world.Grid.Head(gx, gz); o is not null; o = o.GridNext)
                {
                    Fork(o, to, owner, target, spell);
                }
            }
        }
    }

    /// <summary>
    /// One creature the blast could jump to: a lightning from the target's chest to
    /// its own, when it is close, in use and neither the owner nor the target.
    /// </summary>
    private void Fork(WorldObject obj, Vec3 end, int owner, int target, int spell)
    {
        // The distance runs from the blast's end to the object's position and must be under 2048.
        if (obj.Kind != ObjectKind.Creature || !X87.Below(VectorMath.Magnitude(VectorMath.Delta(end, obj.Position)), ForkReach))
        {
            return;
        }

        var slot = obj.Slot;
        if (_creatures[slot].InUse == 0 || slot == target || slot == owner)
        {
            return;
        }

        // A fork leaves from the target's chest, not the blast's end, with the target as owner and
        // ForkFlags in place of the caller's flags.
        _seams.StartEffect(Lightning, Chest(_creatures[target]), Chest(_creatures[slot]), target, slot, spell, ForkFlags);
    }

    private static Vec3 Chest(Creature c)
    {
        Vec3 p = c.Position;
        // Three quarters up: height 100 at Y 10 puts the chest at 85.
        p.Y = (float)(c.Height * 0.75 + c.Position.Y);
        return p;
    }
}
