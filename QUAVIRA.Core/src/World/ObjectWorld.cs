using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// The object tables: creature and terrain objects keyed by record index, the object
/// grid, the party's creature slots, and the monster texture chains.
/// </summary>
public sealed class ObjectWorld
{
    public Dictionary<int, WorldObject> CreatureObjects { get; } = [];

    public Dictionary<int, WorldObject> TerrainObjects { get; } = [];

    public List<int> Party { get; } = [];

    public WorldObject? Latched { get; set; }

    /// <summary>
    /// A hit word's record, resolved like the port's scan call sites: creature hits
    /// through <see cref="CreatureObjects"/>, terrain hits through
    /// <see cref="TerrainObjects"/>.
    /// </summary>
    public WorldObject? HitObject(int hit)
    {
        var resolved = ObjectRef.Of(hit);
        // Any word without the creature tag, items and props included, resolves through
        // TerrainObjects; an absent index gives null.
        return (resolved.IsCreature ? CreatureObjects : TerrainObjects).GetValueOrDefault(resolved.Index);
    }

    public float WeightOf(WorldObject o)
    {
        var subject = new ObjectRef(o.ObjectTag);
        if (subject.IsCreature)
        {
            var creature = o.Creature!;
            // Lower indexes weigh the summed MemberMass of in-use, living party members in the
            // same group.
            if (subject.Index >= 6) return creature.TemplateMass;
            var group = 0f;
            foreach (var member in Party)
            {
                // Every party slot must be in CreatureObjects, or this lookup throws.
                var party = CreatureObjects[member].Creature!;
                if (party.InUse != 0 && party.DeathState == 0 && party.Group == creature.Group)
                    group += party.MemberMass;
            }

            return group;
        }

        // The latched prop weighs 1, and any other tag, items included, weighs 0.
        if (subject.IsProp) return !ReferenceEquals(o, Latched) ? o.PropMass : 1f;
        return 0f;
    }

    /// <summary>
    /// The monster texture chains, turning their frames every 62 ms.
    /// </summary>
    public MonsterTextures MonsterTextures { get; } = new();

    public ObjectGrid Grid { get; } = new();
}
