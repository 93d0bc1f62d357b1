using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Composition;

/// <summary>Placement flags that decide how a starting object set up from the level file behaves.</summary>
/// <remarks>
///     <para>
///         C format: <see cref="WW.Formats.StartingObject.GroundFlags" />, a <c>byte</c>. Each field below is one bit of
///         that byte, in the order the bits run from the most significant: <see cref="Adjusts" /> is bit 7,
///         <see cref="SnapsToInterior" /> is bit 6 and <see cref="FollowsTerrain" /> is bit 5
///         (<see cref="WW.Formats.GroundFlag" />).
///     </para>
/// </remarks>
public readonly record struct GroundRule
{
    /// <summary>Creates a rule from the three flags that are set.</summary>
    public GroundRule(bool Adjusts, bool SnapsToInterior, bool FollowsTerrain)
    {
        // The parameters share the property names, so this. is what makes each line write the
        // property; without it, each parameter would be assigned to itself and every flag would
        // stay false. The flags follow the top three bits of the ground byte: for 0xA0, Adjusts is
        // true, SnapsToInterior is false and FollowsTerrain is true.
        this.Adjusts = Adjusts;
        this.SnapsToInterior = SnapsToInterior;
        // OutdoorLift is not a parameter, so a rule built here has a lift of 0 until an
        // initializer such as with { OutdoorLift = 1.5f } sets it.
        this.FollowsTerrain = FollowsTerrain;
    }

    /// <summary>Correct the placement when the object is inside a wall or stands at the wrong height.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <see cref="WW.Formats.GroundFlag.Adjusts" />, bit 7 (<c>0x80</c>).
    ///     </para>
    /// </remarks>
    public bool Adjusts { get; init; }

    /// <summary>Clamp an object inside a level's interior back onto its floor, over the navigation points.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <see cref="WW.Formats.GroundFlag.SnapsToInterior" />, bit 6 (<c>0x40</c>).
    ///     </para>
    /// </remarks>
    public bool SnapsToInterior { get; init; }

    /// <summary>Keep the object on the terrain over an overhead level.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <see cref="WW.Formats.GroundFlag.FollowsTerrain" />, bit 5 (<c>0x20</c>).
    ///     </para>
    /// </remarks>
    public bool FollowsTerrain { get; init; }

    /// <summary>Height added to the object when it stands out of doors, so a non-intelligent object rests exactly on the
    ///     ground.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <see cref="WW.Formats.StartingObject.GroundLift" />, a <c>float</c>.
    ///     </para>
    /// </remarks>
    public float OutdoorLift { get; init; }

    /// <summary>Splits the rule into its three flags.</summary>
    public void Deconstruct(out bool Adjusts, out bool SnapsToInterior, out bool FollowsTerrain)
    {
        // this. reads the property here. An unqualified name would refer to the out parameter,
        // which cannot be read before it has been assigned.
        Adjusts = this.Adjusts;
        SnapsToInterior = this.SnapsToInterior;
        // OutdoorLift is not one of the outputs. A rule taken apart here and rebuilt from the
        // three values comes back with a lift of 0.
        FollowsTerrain = this.FollowsTerrain;
    }
}

/// <summary>A game object set up from the level file when the level is entered.</summary>
/// <remarks>
///     <para>
///         C format: <see cref="WW.Formats.StartingObject" />. Unknown versions 109 and older fill
///         <see cref="ModelLift" />, <see cref="ModelRadius" /> and <see cref="ModelHeight" /> from model 147's
///         bounding box in <c>wev-neg.c</c> <c>object_find_starting()</c>.
///     </para>
/// </remarks>
public sealed record StartingObject(
    uint Tag,
    Vec3 Position,
    Vec3 Angles,
    byte ObjectFlags,
    byte LightFlags,
    byte Kind108,
    float PropMass,
    bool PropFloats,
    float ModelLift,
    float ModelRadius,
    byte Visible,
    GroundRule Ground,
    int Data = 0,
    float ModelHeight = 0)
{
    /// <summary>Map tokens of face textures drawn starting at <see cref="Frame" />.</summary>
    /// <remarks>
    ///     <para>
    ///         The level file holds no map tokens. <c>WW.Cli</c> <c>LevelViewer.LoadTextureFrames</c> clips model textures
    ///         against map tokens named <c>TEX{model:000}{texture:00}{frame:00}</c> in the case data; a name the data does
    ///         not have leaves that face on its model texture.
    ///     </para>
    /// </remarks>
    public IReadOnlyList<int> TextureFrames { get; init; } = [];

    /// <summary>The frame of <see cref="TextureFrames" /> drawn first.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <c>Frame4</c>, <c>WW.Formats.Object.Frame4.pl_obj_frame</c>.
    ///     </para>
    /// </remarks>
    public int Frame { get; init; }

    /// <summary>
    ///     Received commands that step object state animations during a move, if any.
    /// </summary>
    public ModelAnimations? Animations { get; init; }

    /// <summary>The starting object groups this object has.</summary>
    /// <remarks>
    ///     <para>
    ///         C format: <c>STARTING_OBJECT_KIND_GROUPA</c> and the rest of the <c>STARTING_OBJECT_KIND_GROUP</c> flags in
    ///         <c>WW.Formats.StartingObject.Kind108</c>.
    ///     </para>
    /// </remarks>
    public int Groups { get; init; }
}

/// <summary>A node of the navigation graph an interior object's <see cref="WW.Formats.StartingObject.Expanded.Position" /> is
///     clamped to.</summary>
/// <remarks>
///     <para>
///         C format: the point in the run of navigation points the BSP leaf at the object's position selects, reached
///         through <see cref="WW.Formats.Nav.Bsp.Leaves" />[leaf] <c>PointIndex</c> — <c>bsp_nav_force()</c> in
///         <c>wev-intobj.c</c> — with its radius and links from <c>matrix_find()</c> in <c>wev-mat.c</c>.
///     </para>
/// </remarks>
/// <param name="Position">The center of the walkable area the point stands for.</param>
/// <param name="Radius">The distance from <see cref="Position" /> to the nearest wall.</param>
/// <param name="Links">The points reachable from this one, by index into <see cref="StartingInteriorNav.Points" />.</param>
/// <param name="Flags">Walking restrictions the point imposes.</param>
public readonly record struct StartingNavPoint(
    Vec3 Position,
    float Radius,
    IReadOnlyList<ushort> Links,
    NavFlags Flags);

/// <summary>The navigation points a level's BSP leaves select, for clamping an object standing inside the level's
///     interior onto walkable floor.</summary>
/// <remarks>
///     <para>
///         C format: <c>BSP_NAV</c> leaves and <c>MATRIX</c> nav structures on the object's tree in <c>wev-bsp.c</c> and
///         <c>wev-mat.c</c>, through <c>object_find_starting()</c>'s call of <c>bsp_leaf_find()</c> in
///         <c>wev-neg.c</c> and <c>object_snap_interior()</c>'s call of <c>bsp_nav_force()</c> in <c>wev-intobj.c</c>.
///         Built for a level by <c>StartingInteriorNav.Build</c>; the LOH and OBJ tool assemblies carry their own copy,
///         bound to the exporter's types.
///     </para>
/// </remarks>
/// <param name="Points">The nav points, in the level's order.</param>
/// <param name="LeafToPoint">The point index at each BSP leaf; <c>-1</c> leaves an object where the leaf is reached.</param>
public sealed record StartingInteriorNav(
    IReadOnlyList<StartingNavPoint> Points,
    IReadOnlyList<short> LeafToPoint)
{
    /// <summary>The object an identifier names, for finding a leaf's point's object from its data.</summary>
    /// <remarks>
    ///     <para>
    ///         Built for the interior object placement picture only; <c>StartingInteriorNav.Build</c> leaves this empty
    ///         and the running game resolves identifiers through the level's objects itself.
    ///     </para>
    /// </remarks>
    public IReadOnlyDictionary<int, int> Ids { get; init; } = new Dictionary<int, int>();
}
