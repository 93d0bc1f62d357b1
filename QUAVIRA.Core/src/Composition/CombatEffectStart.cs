namespace QUAVIRA.Core.Composition;

using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

///<summary>
/// Starts a hit or magic art at a victim, on a named holder or at a point a fixed reach from it.
/// </summary>
/// <remarks>
/// With no holder the point lies a fixed reach from the victim, and
/// climbs a share of the victim's height.
/// </remarks>
public sealed class CombatEffectStart
{
    private CreatureTable _table;
    private World.ObjectWorld _world;
    private EffectTold _tell;

    private const double HeightShare = 0.75;
    private const float Reach = 128f;
    private const int NoOne = -1;
    private const int NoAttach = -1;
    private const int NoSpell = -1;

    public CombatEffectStart(CreatureTable table, World.ObjectWorld world, EffectTold tell)
    {
        _table = table;
        _world = world;
        _tell = tell;
    }

    /// <summary>
    /// Starts a victim art holding a named point, else at a point a fixed reach from the victim.
    /// </summary>
    public void Start(int attacker, int victim, int effect, int attach)
    {
        if (victim == NoOne)
        {
            return;
        }
        Creature v = _table[victim];
        Physics.WorldObject target = _world.CreatureObjects[victim];
        if (attach != NoAttach)
        {
            // A named holder is dropped when the victim is not in use or lacks that attachment,
            // and the reach point is used instead.
            if (v.InUse == 0 || target.Attachments?.Has(attach) != true)
            {
                attach = NoAttach;
            }
        }
        Vec3 point;
        if (attach != NoAttach)
        {
            point = target.Attachments!.PointOf(target, attach);
        }
        else
        {
            Vec3 reach;
            if (attacker >= 0)
            {
                // The reach vector is 128 long along the normalized delta of victim and attacker.
                // Its Y then rises by 0.75 of the victim's height, e.g. 75 for a height of 100.
                Vec3 range = Collision.VectorMath.Scale(
                    Collision.VectorMath.Normalized(
                        Collision.VectorMath.Delta(v.Position, _table[attacker].Position)),
                    Reach);
                Vec3 climb = range;
                climb.Y = (float)(v.Height * HeightShare + range.Y);
                reach = climb;
            }
            else
            {
                // With no attacker, the offset (0, 0.75 height, 128) is given in the victim's own
                // frame and turned by its orientation.
                reach = ModelAttachments.Turned(
                    new Vec3(0f, (float)(v.Height * HeightShare), Reach),
                    v.Orientation);
            }
            point = Collision.VectorMath.Sum(v.Position, reach);
        }
        // The final attach argument is NoAttach whenever the point was computed rather than held.
        _tell(effect, point, v.Orientation, point, NoAttach, victim, NoAttach, 0, attach);
    }
}
