using System.Numerics;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Core;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Assets;

/// <summary>
/// A sightline through the rendered scene the game decided: the world's own bsp placements, tested
/// against a WW host at a height the sight actually reaches (r318014).
/// </summary>
/// <remarks>
/// The placements carry no vertical extent, so the box is taken on trust vertically: the crawl's
/// stairwell-mouth sight came out clear only once the box covered 240 units, and the own floor sits
/// inside it (r318014). <see cref="WestPorchDBuilding"/>'s bearing 17000 was re-established at 6804
/// the same way, its sampler's wider per-axis tolerances hiding the fact.
/// </remarks>
public sealed class BuildingSight
{
    private readonly IGameFiles _files;
    /// <summary>
    /// Names match case-insensitively. A name whose hull could not be built is cached as null, so
    /// it is never loaded again.
    /// </summary>
    private readonly Dictionary<string, BspArea?> _areas = new(StringComparer.OrdinalIgnoreCase);
    // The executable's per-hull extents are a constant of the binary, read once when the first building is asked after.
    private ClipHullSizes? _sizes;
    private const int PointHull = 0;
    private const string Executable = "deep6.exe";

    public BuildingSight(IGameFiles files) => _files = files;

    /// <summary>Whether a building's own placement carries the sight between two points.</summary>
    public bool Blocked(in SceneFrame scene, IReadOnlyList<string> bspNames,
                        Vector3 from, Vector3 to)
    {
        // The placements carry no vertical extent, so the box is taken on trust and reaches the own floor (r318014).
        foreach (var p in scene.PlacementSpan)
        {
            // Both ends must lie inside the placement's X/Z box. The uint cast also turns away a
            // negative BspId.
            if (!Holds(in p, from) || !Holds(in p, to) || (uint)p.BspId >= bspNames.Count) continue;
            var area = Area(bspNames[p.BspId], p.Origin);
            if (area == null) continue;
            var start = area.ToBsp(new Vec3(from.X, from.Y, from.Z));
            var end = area.ToBsp(new Vec3(to.X, to.Y, to.Z));
            var trace = area.Mover.Move(start, end, PointHull, -1);
            // The first placement that holds both points decides alone. Starting inside solid
            // counts as blocked.
            return (trace.Flags & (QUAVIRA.Core.Collision.MoveFlags.StartedInSolid | QUAVIRA.Core.Collision.MoveFlags.Hit)) != 0;
        }
        return false;
    }

    // WestPorchBuilding's own four ground x walls close the open end and the flights at 6804 and nothing else (r318014),
    // and this window carries that: a letter above 7300, at 15182 or on death, that recedes two fixed units to 5219 before
    // it reaches it, was never going to arrive (r318014); the box that blocked it at 5210..5240 answered for a building it
    // never crossed.
    private static bool Holds(in SceneBspPlacement p, Vector3 point) =>
        point.X >= p.MinX && point.X <= p.MaxX && point.Z >= p.MinZ && point.Z <= p.MaxZ;

    private BspArea? Area(string name, SceneVec3 origin)
    {
        if (!_areas.TryGetValue(name, out var area))
        {
            var file = name + ".bsp";
            // While the executable is missing, _sizes stays null and is looked up again for each
            // new name.
            _sizes ??= _files.Exists(Executable)
                ? ClipHullSizesReader.Read(ExeImage.Open(_files.Read(Executable))) : null;
            _areas[name] = area = _sizes == null || !_files.Exists(file) ? null
                : BspLevel.Parse(_files.Read(file)) is { } level
                    ? new BspArea(new BspMover(
                        BspCollisionData.ToCollisionHull(level), BspCollisionData.ToPlacedModels(level), _sizes),
                        new Vec3(origin.X, origin.Y, origin.Z)) : null;
        }
        // The cached area is shared per name. The copy carries this placement's origin, so two
        // placements of one bsp each trace from their own offset.
        return area == null ? null : area with { Offset = new Vec3(origin.X, origin.Y, origin.Z) };
    }
}
