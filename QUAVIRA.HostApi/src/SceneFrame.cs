// Immutable per-frame scene composition. The native engine fills one per
// frame; the host reads it to drive rendering.
//
// Memory model: every pointer (object / placement / model arrays and the
// further per-frame buffers) points into engine-owned storage that is only
// valid while the engine's frame is open. Callers must read everything they
// need before the frame ends.
using System;

namespace QUAVIRA.HostApi;

/// <summary>
/// Immutable per-frame scene snapshot. Pointer fields alias engine-owned
/// buffers, so callers must read everything they need while the frame is
/// still open.
/// </summary>
public readonly unsafe struct SceneFrame
{
    /// <summary>
    /// Pointers and counts are stored unchecked, so each count must not exceed its buffer's length.
    /// Models defaults to null with a count of 0, which makes ModelSpan empty for callers that pass
    /// no models.
    /// </summary>
    public SceneFrame(uint timeMs, int spoke, int interiorBspId,
                      SceneCamera camera, SceneAtmosphere atmosphere,
                      SceneObject* objects, int objectCount,
                      SceneBspPlacement* placements, int placementCount,
                      SceneBspModel* models = null,
                      int modelCount = 0)
    {
        TimeMs = timeMs;
        Spoke = spoke;
        InteriorBspId = interiorBspId;
        Camera = camera;
        Atmosphere = atmosphere;
        Objects = objects;
        ObjectCount = objectCount;
        Placements = placements;
        PlacementCount = placementCount;
        Models = models;
        ModelCount = modelCount;
    }

    public uint TimeMs { get; }
    public int Spoke { get; }
    public int InteriorBspId { get; }
    public SceneCamera Camera { get; }
    public SceneAtmosphere Atmosphere { get; }
    /// <summary>
    /// Copying the frame copies only these pointers, not the data. A copy is still bound to the
    /// engine's frame lifetime.
    /// </summary>
    public SceneObject* Objects { get; }
    public int ObjectCount { get; }
    public SceneBspPlacement* Placements { get; }
    public int PlacementCount { get; }
    public SceneBspModel* Models { get; }
    public int ModelCount { get; }

    /// <summary>
    /// Read-only view over the engine's model buffer. The span aliases
    /// engine-owned memory and is empty when the buffer is null.
    /// </summary>
    public ReadOnlySpan<SceneBspModel> ModelSpan =>
        Models != null
            ? new ReadOnlySpan<SceneBspModel>(Models, ModelCount)
            : default;

    /// <summary>Same as <see cref="ModelSpan"/> but for the per-frame object list.</summary>
    public ReadOnlySpan<SceneObject> ObjectSpan =>
        Objects != null
            ? new ReadOnlySpan<SceneObject>(Objects, ObjectCount)
            : default;

    /// <summary>Same as <see cref="ModelSpan"/> but for the per-frame placement list.</summary>
    public ReadOnlySpan<SceneBspPlacement> PlacementSpan =>
        Placements != null
            ? new ReadOnlySpan<SceneBspPlacement>(Placements, PlacementCount)
            : default;

    /// <summary>Far-object buffer (same shape as <see cref="Objects"/>). May be
    /// null when the scene has none.</summary>
    public SceneObject* FarObjects { get; init; }

    /// <summary>Far-object count (can be 0).</summary>
    public int FarObjectCount { get; init; }

    /// <summary>Sprite buffer.</summary>
    public SceneSprite* Sprites { get; init; }

    /// <summary>Sprite count.</summary>
    public int SpriteCount { get; init; }

    /// <summary>Display bitmap buffer.</summary>
    public SceneBitmap* Bitmaps { get; init; }

    /// <summary>Display bitmap count.</summary>
    public int BitmapCount { get; init; }

    /// <summary>Light buffer.</summary>
    public SceneLight* Lights { get; init; }

    /// <summary>Light count.</summary>
    public int LightCount { get; init; }

    /// <summary>Shadow buffer.</summary>
    public SceneShadow* Shadows { get; init; }

    /// <summary>Shadow count.</summary>
    public int ShadowCount { get; init; }

    /// <summary>Shadow vertex buffer.</summary>
    public SceneShadowVertex* ShadowVertices { get; init; }

    /// <summary>Shadow vertex count.</summary>
    public int ShadowVertexCount { get; init; }

    /// <summary>
    /// These spans read fields that are only set through init. A frame built with the constructor
    /// alone leaves them null, so each span comes back empty. A non-null pointer with a negative
    /// count makes the span constructor throw ArgumentOutOfRangeException.
    /// </summary>
    public ReadOnlySpan<SceneSprite> SpriteSpan =>
        Sprites != null
            ? new ReadOnlySpan<SceneSprite>(Sprites, SpriteCount)
            : default;

    public ReadOnlySpan<SceneBitmap> BitmapSpan =>
        Bitmaps != null
            ? new ReadOnlySpan<SceneBitmap>(Bitmaps, BitmapCount)
            : default;

    public ReadOnlySpan<SceneLight> LightSpan =>
        Lights != null
            ? new ReadOnlySpan<SceneLight>(Lights, LightCount)
            : default;

    public ReadOnlySpan<SceneShadow> ShadowSpan =>
        Shadows != null
            ? new ReadOnlySpan<SceneShadow>(Shadows, ShadowCount)
            : default;

    public ReadOnlySpan<SceneShadowVertex> ShadowVertexSpan =>
        ShadowVertices != null
            ? new ReadOnlySpan<SceneShadowVertex>(ShadowVertices, ShadowVertexCount)
            : default;

    /// <summary>
    /// Far objects share the SceneObject layout used by ObjectSpan. A null buffer gives an empty
    /// span even when FarObjectCount is nonzero.
    /// </summary>
    public ReadOnlySpan<SceneObject> FarObjectSpan =>
        FarObjects != null
            ? new ReadOnlySpan<SceneObject>(FarObjects, FarObjectCount)
            : default;

    /// <summary>Party-member count.</summary>
    public int PartyCount { get; init; }

    /// <summary>Placed-water snapshot.</summary>
    public SceneWater Water { get; init; }
}
