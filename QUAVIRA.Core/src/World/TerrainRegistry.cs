using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

// Orchestration over WorldObject.RegistryNext (tile chains) and
// WorldObject.Leaf/LeafInterior + BspArea.LeafLights (leaf chains): the MoveObj_
// per-tile-change relight (ObjPos.c arc 12 / @14F5F8BE) and Tile/LeafAddObject_
// (ObjPos.c arc 14 / @14F5F8DA). Parts light with the object from the instant they
// are placed (ObjPos.c arc 5 / @14F5F894). Light arrives as a Thunk - the map owns
// the floating-point terrain geometry and the per-interior BSP tables, which change
// as leaves subdivide.
public sealed class TerrainRegistry
{
    private const float TileScale = 1f / 1024f;
    private const float CardScale = 0.125f;        // WallLightMap_: 8 cardinal -> 1
    private const double CornerAverage = 0.25;     // the four corners' 1/4
    private const int FullLight = 31;              // GetLighting maximum
    private const int LightStep = 2;               // per arrival: Approachify step
    private const byte FullLightFlag = 2;
    private const byte AtOnceFlag = 128;
    private const uint CreatureFlag = 0x20000000;  // tag bit 29 - creatures approach
    private readonly Func<TerrainTiles> _map;
    private readonly Func<InteriorMap> _interiors;
    private readonly Func<int, BspArea> _area;
    private readonly WorldObject[] _tiles;
    private readonly Dictionary<int, WorldObject[]> _leaves = new();
    public TerrainRegistry(int width, int height, Func<TerrainTiles> map, Func<InteriorMap> interiors, Func<int, BspArea> area)
    {
        Width = width; Height = height; _map = map; _interiors = interiors; _area = area;
        _tiles = new WorldObject[width * height];
    }

    public RegistryLighting Lighting { get; set; }
    public int Width { get; }
    public int Height { get; }

    public WorldObject TileHead(int x, int z) => _tiles[z * Width + x];
    public void SetTileHead(int x, int z, WorldObject head) => _tiles[z * Width + x] = head;
    // A chain not yet populated is empty - a leaf no object has reached has no head
    // slot, which reads as null, matching the engine's calloc'd leafListObjects.
    public WorldObject LeafHead(int interior, int leaf) => _leaves.TryGetValue(interior, out var heads) && leaf >= 0 && leaf < heads.Length ? heads[leaf] : null;
    public void SetLeafHead(int interior, int leaf, WorldObject head) => LeafHeads(interior)[leaf] = head;

    // MoveObj_'s location switch (ObjPos.c arc 9): inside the map grid the object is
    // within a single tile chain; past it the interior map picks its interior, and
    // -1 takes it off the world.
    public void Move(WorldObject o, Vec3 position)
    {
        var ax = X87.Chop(position.X * TileScale);
        var az = X87.Chop(position.Z * TileScale);
        // The unsigned casts reject negative tiles and tiles past the grid edge in one comparison
        // each, so only in-grid tiles reach the tile branch.
        if ((uint)ax < (uint)Width && (uint)az < (uint)Height)
        {
            // Staying on the same tile returns before relighting, so light only eases toward the
            // tile level when a tile boundary is crossed.
            if (o.TileX == ax && o.TileZ == az)
                return;
            // Tile and leaf chains share RegistryNext, so the object must leave any leaf chain
            // before it is appended to a tile chain.
            if (o.Leaf != -1 && o.LeafInterior != -1)
                RemoveFromLeaf(Area(o.LeafInterior), o);
            if (o.TileX != -1 && o.TileZ != -1)
                RemoveFromTile(o);
            AddToTile(o, (short)ax, (short)az);
            return;
        }
        var interior = (short)(_interiors()?.InteriorAt(position) ?? -1);
        if (interior == -1)
        {
            o.Position = default;
            o.Visible = 0;
            return;
        }
        // Leave the tile chain before the leaf chain is joined, because the append overwrites
        // RegistryNext.
        if (o.TileX != -1 && o.TileZ != -1)
            RemoveFromTile(o);
        MoveInInterior(Area(interior), o, interior, position);
    }

    // DeactivateObj_'s unfiling (ObjUtil.c arc 6 / @14F65C52): off the world's
    // rendered part, the object leaves whichever chain held it.
    public void Remove(WorldObject o)
    {
        if (o.Leaf != -1 && o.LeafInterior != -1)
            RemoveFromLeaf(Area(o.LeafInterior), o);
        if (o.TileX != -1 && o.TileZ != -1)
            RemoveFromTile(o);
    }

    // Tile_AddObject_ (@14E6b2cc): tail-append. TileX/TileZ - the ivars at 0xA8/0xAA -
    // are the storage PosSq addresses to (tile_x, tile_z), hence shorts.
    private void AddToTile(WorldObject o, short x, short z)
    {
        o.TileX = x; o.TileZ = z;
        LightFromTile(o);
        // The object becomes the tail, so any link left from a previous chain is cleared before it
        // is attached.
        o.RegistryNext = null;
        var head = _tiles[z * Width + x];
        if (head == null) { _tiles[z * Width + x] = o; return; }
        // walk to the tail, refusing a re-link of a node met before it
        var n = head;
        for (; n.RegistryNext != null; n = n.RegistryNext)
        {
            if (ReferenceEquals(n, o))
                return;
        }
        n.RegistryNext = o;
    }

    // Tile_RemoveObject_'s healthy path (@14E6b319): release the head, splice the
    // next, then Tile_UnfileObject_ (@14E6b3db) clears storage to "no longer filed".
    private void RemoveFromTile(WorldObject o)
    {
        // Row-major index: with Width 64, tile (3, 2) is slot 131.
        var t = o.TileZ * Width + o.TileX;
        // An object whose TileX/TileZ are set must be found on that tile's chain, so an empty head
        // is treated as an error.
        var head = _tiles[t] ?? throw new InvalidOperationException($"Tile_RemoveObject_: tile ({o.TileX}, {o.TileZ}) is empty");
        if (ReferenceEquals(head, o))
        {
            _tiles[t] = o.RegistryNext;
            Unfile(o);
            return;
        }
        for (var n = head; n.RegistryNext != null; n = n.RegistryNext)
        {
            if (ReferenceEquals(n.RegistryNext, o))
            {
                n.RegistryNext = o.RegistryNext;
                Unfile(o);
                return;
            }
        }
    }

    // Tile_UnfileObject_ (@14E6b3db): TileX goes to -1 as well as TileZ - defs.h's
    // tile_x != -1 guard would otherwise decref the tile chain a second time after a
    // leaf-migration removal (ObjUtil.c arcs 2 and 7).
    private static void Unfile(WorldObject o)
    {
        o.TileX = -1;
        o.TileZ = -1;
        o.RegistryNext = null;
    }

    // Tile_LightObject_ (@14E6a0d0) through WallLightMap_ (@14E6a334): four corner
    // lights average to a light level, Approachify'd toward it.
    private void LightFromTile(WorldObject o)
    {
        var map = _map();
        // Each tile owns four consecutive corner entries, so tile slot 131 reads entries 524 to
        // 527.
        var at = 4 * (o.TileZ * Width + o.TileX);
        var corners = map.CornerLights;
        var sum = corners[at] + corners[at + 1] + corners[at + 2] + corners[at + 3];
        // Corners 10, 12, 14 and 16 sum to 52, and a quarter of that gives 13 before Adjust. In
        // CardMode the sum is first scaled by an eighth, giving 1.625 before Chop.
        var average = X87.Chop((Lighting.CardMode ? sum * CardScale : sum) * CornerAverage) + Lighting.Adjust;
        // The full-light flag bypasses Approach entirely, so the object jumps straight to 31.
        if ((o.LightFlags & FullLightFlag) != 0)
            o.Light = FullLight;
        else
            o.Light = Approach(o, average);
        LightParts(o);
    }

    // LeafAddObject_ (@14F5F8DA) and LeafLightMap_ (@14E9ED5C), timing per arcs 13
    // and 14: the object is relit on every move inside an interior, and only unfiles
    // from its leaf when the BSP traversal finds another leaf.
    private void MoveInInterior(BspArea area, WorldObject o, short interior, Vec3 position)
    {
        var leaf = (short)HullQueries.DrawLeafAt(area.Mover.Hull, area.ToBsp(position));
        // Unlike tiles, the object is relit before the same-leaf check, so it keeps easing on
        // every move inside an interior.
        o.Light = Approach(o, Lighting.Adjust + area.LeafLights[leaf]);
        LightParts(o);
        if (leaf == o.Leaf && interior == o.LeafInterior)
            return;
        if (o.Leaf != -1 && o.LeafInterior != -1)
            RemoveFromLeaf(Area(o.LeafInterior), o);
        AddToLeaf(o, interior, leaf);
    }

    // LeafRemoveObject_ (@14F5F967): release the chain head, else splice out of the
    // node's predecessor; LeafDeleteObject's double-removal guard is the leaf != -1
    // at the call site.
    private void RemoveFromLeaf(BspArea area, WorldObject o)
    {
        var chain = o.Leaf;
        // A leaf index outside the area's table skips the unlink, but the object is still marked
        // unfiled below.
        if (chain >= 0 && chain <= area.LeafLights.Length - 1)
        {
            var heads = LeafHeads(o.LeafInterior);
            if (ReferenceEquals(heads[chain], o))
            {
                heads[chain] = o.RegistryNext;
            }
            else
            {
                for (var n = heads[chain]; n != null; n = n.RegistryNext)
                {
                    if (ReferenceEquals(n.RegistryNext, o))
                    {
                        n.RegistryNext = o.RegistryNext;
                        break;
                    }
                }
            }
        }
        // These are cleared unconditionally, so later Move or Remove calls see the object as off
        // every leaf chain.
        o.Leaf = -1;
        o.LeafInterior = -1;
        o.RegistryNext = null;
    }

    // LeafAddObject_ (@14F5F8DA): tack the object on the chain's tail, storing
    // Leaf/LeafInterior on the object.
    private void AddToLeaf(WorldObject o, short interior, short leaf)
    {
        var heads = LeafHeads(interior);
        var node = heads[leaf];
        if (node == null)
        {
            heads[leaf] = o;
        }
        else
        {
            for (; node.RegistryNext != null; node = node.RegistryNext)
            {
                if (ReferenceEquals(node, o))
                {
                    // The object was already on this chain, so only its leaf fields are recorded
                    // and its RegistryNext is kept.
                    o.LeafInterior = interior;
                    o.Leaf = leaf;
                    return;
                }
            }
            node.RegistryNext = o;
        }
        o.Leaf = leaf;
        o.LeafInterior = interior;
        o.RegistryNext = null;
    }

    // Approachify's lit branch (@14E6a290), the 0..31 prologue included: an approach
    // flag's object with no creature tag takes the level at once (128), while any
    // other object - a creature, tag bit 29, included - steps toward it by at most 2.
    private static sbyte Approach(WorldObject o, int target)
    {
        if ((o.ObjectFlags & AtOnceFlag) != 0 && (o.ObjectTag & CreatureFlag) == 0)
        {
            var clamped = (sbyte)target;
            return clamped > FullLight ? (sbyte)FullLight : clamped < 0 ? (sbyte)0 : clamped;
        }
        var c = target > FullLight ? FullLight : target < 0 ? 0 : target;
        // The step is capped at 2 either way. At light 10, a target of 20 gives 12, and a target
        // of 5 gives 8.
        var step = c - o.Light;
        step = step > LightStep ? LightStep : step < -LightStep ? -LightStep : step;
        var stepped = (sbyte)(o.Light + step);
        // This final clamp also pulls a stored Light that lies outside 0..31 back into range.
        return stepped > FullLight ? (sbyte)FullLight : stepped < 0 ? (sbyte)0 : stepped;
    }

    // The auxiliaries' lights get the main's value after LightObject_ returns, so
    // loops never open on a part lit a step behind (ObjPos.c arc 5).
    private static void LightParts(WorldObject o)
    {
        // Null slots in Parts are skipped.
        foreach (var part in o.Parts)
            if (part != null)
                part.Light = o.Light;
    }

    private BspArea Area(int interior) => _area(interior) ?? throw new InvalidOperationException($"bspListBSP[{interior}] is not loaded");
    private WorldObject[] LeafHeads(int interior)
    {
        if (!_leaves.TryGetValue(interior, out var heads))
        {
            // The array is sized once, from the area's leaf count at first use. Later growth of
            // LeafLights does not resize it.
            heads = new WorldObject[Area(interior).LeafLights.Length];
            _leaves[interior] = heads;
        }
        return heads;
    }
}
