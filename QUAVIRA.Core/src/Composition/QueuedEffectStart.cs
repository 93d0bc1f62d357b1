/*
 * Works out where a queued effect begins and which way it points, then passes the result to the
 * EffectTold callback. The origin is the host's attachment point, or a point three-quarters up the
 * creature and 128 units forward, turned by its orientation. The aim is a prop's CollisionBase or
 * a target creature's chest. With an aim, the facing is computed toward it. Without one, the
 * creature's own orientation is used and the destination is a point 8192 units ahead.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

// An effect queued for a creature starts at the host's attachment point, or
// ahead of its chest, and faces its target (a prop or a creature) or wherever
// the creature is facing.
public sealed class QueuedEffectStart
{
    private const float AheadOfTheChest = 128f;
    private const float FarAhead = 8192f;
    private const int NoAttach = -1;
    private const int NumberMask = 0xFFFF;

    private readonly CreatureTable creatures;
    private readonly ObjectWorld objects;
    private readonly EffectTold tell;

    public QueuedEffectStart(CreatureTable table, ObjectWorld world, EffectTold tell)
    {
        creatures = table;
        objects = world;
        this.tell = tell;
    }

    public void Start(in EffectEvent effect, int attach)
    {
        int sender = effect.Creature;
        Creature sent = creatures[sender];
        WorldObject host = objects.CreatureObjects[sender];

        // A point the host's model doesn't have falls back to the chest
        if (attach != NoAttach &&
            host.Attachments?.Has(attach) != true)
            attach = NoAttach;

        // Example: Height 100 gives the local offset (0, 75, 128), which is turned by the
        // orientation and added to the position.
        Vec3 at = attach != NoAttach
            ? host.Attachments!.PointOf(host, attach)
            : VectorMath.Sum(sent.Position, ModelAttachments.Turned(
                new Vec3(0f, (float)(sent.Height * 0.75), AheadOfTheChest),
                sent.Orientation));

        Vec3? aim = null;
        if ((effect.Flags & EffectFlags.TargetsObject) != 0)
        {
            // The target's low 16 bits index TerrainObjects. A missing prop leaves aim null, so
            // the effect falls back to pointing straight ahead.
            if (objects.TerrainObjects.TryGetValue(effect.Target & NumberMask,
                    out WorldObject prop))
                aim = prop.CollisionBase;
        }
        else if (effect.Target != NoAttach)
        {
            Creature target = creatures[effect.Target];
            Vec3 chest = target.Position;
            // Only Y is raised to three-quarter height; X and Z stay at the target's position.
            chest.Y = (float)(target.Height * 0.75 + target.Position.Y);
            aim = chest;
        }

        if (aim is { } away)
        {
            tell(effect.Effect, at, MissileGeometry.Facing(at, away), away, sender,
                effect.Target, effect.Argument, effect.Flags, attach);
        }
        else
        {
            tell(effect.Effect, at, sent.Orientation, Ahead(sent), sender,
                effect.Target, effect.Argument, effect.Flags, attach);
        }
    }

    private static Vec3 Ahead(Creature c) => VectorMath.Sum(c.Position, ModelAttachments.Turned(
        new Vec3(0f, 0f, FarAhead), c.Orientation));
}
