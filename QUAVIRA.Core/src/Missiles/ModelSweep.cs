using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Missiles;

/// <summary>Sweeps a missile's path through the world, narrowed to who the flight reports on.</summary>
public sealed class ModelSweep(Creatures.CreatureTable table, ObjectWorld world, GameRandom random, IMissileSeams seams)
{
    /// <summary>Whether a call found anything along the way, never mind what the result itself was.</summary>
    public bool HitSomething { get; private set; }

    /// <summary>What lies between <paramref name="from"/> and <paramref name="to"/>, and where. The result is -1 for nothing, -2 for something solid.</summary>
    public int Sweep(Physics.WorldObject obj, Vec3 from, ref Vec3 to, int shooter, int target, int how)
    {
        // Reset on every call, so it reports only the latest sweep.
        HitSomething = false;
        int area = seams.Areas.AreaAt(from);
        // With no area, the bounds lookup is tried; -1 from both is passed on as a flag.
        if (area == -1)
        {
            area = seams.Areas.AreaBoundsAt(from);
        }

        int hit = seams.ObjectSweep(obj, from, ref to, area == -1, shooter, target, how);
        // Creatures from index 6 up are returned as found; party slots 0..5 go through StandIn.
        if (ObjectRef.Of(hit).IsCreature && hit != -1)
        {
            int body = ObjectRef.Of(hit).Index;
            HitSomething = true;
            return body >= PartySlots ? body : StandIn(body, target);
        }

        // A -1 from the object sweep means something solid, returned as -2.
        if (hit == -1)
        {
            HitSomething = true;
            return -2;
        }

        // A non-creature hit other than -1 still returns nothing but sets HitSomething.
        HitSomething = hit != 0;
        return -1;
    }

    private const int Nothing = -1;
    private const int Solid = -2;
    private const int PartySlots = 6;

    /// <summary>
    /// Picks a living, in-use party member in mon's group. The first one always qualifies; each
    /// later one replaces it with a 1-in-count chance.
    /// </summary>
    private int StandIn(int mon, int target)
    {
        int stander = -1;
        int count = world.Party.Count;
        foreach (int index in world.Party)
        {
            var creature = table[index];
            if (creature.InUse != 0 && creature.DeathState < 3 && seams.PartyGroup(index) == seams.PartyGroup(mon)
                && (random.Next(count) == 0 || stander == Nothing))
            {
                stander = index;
            }
        }

        int mine = table[mon].InUse == 0 ? stander : mon;
        return target >= 0 && target < PartySlots && seams.PartyGroup(target) == seams.PartyGroup(mine)
            ? target
            : stander;
    }
}
