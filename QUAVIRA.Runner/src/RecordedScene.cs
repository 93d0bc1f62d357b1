using QUAVIRA.Content.Scenes;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner;

/// <summary>A decoded scene file, already in the shape the host takes: each object strung with its parent, every key an opaque id, and the BSP placements indexing the BSP names beside them.</summary>
public sealed class SceneRecording
{
    private SceneRecording(IReadOnlyList<RecordedFrame> frames, IReadOnlyList<string> modelNames, IReadOnlyList<string> bspNames)
    {
        Frames = frames;
        ModelNames = modelNames;
        BspNames = bspNames;
    }

    public IReadOnlyList<RecordedFrame> Frames { get; }
    public IReadOnlyList<string> ModelNames { get; }
    public IReadOnlyList<string> BspNames { get; }

    /// <summary>Reads a scene file and converts every frame in it.</summary>
    public static SceneRecording Parse(ReadOnlyMemory<byte> file)
    {
        var parsed = SceneFileReader.Parse(file);
        // Both maps outlive a single frame, so a BSP name keeps one index and an object key keeps
        // one id across the whole recording.
        var bspNames = new List<string>();
        var ids = new Dictionary<int, int>();
        var frames = new List<RecordedFrame>(parsed.Frames.Count);
        foreach (var frame in parsed.Frames) frames.Add(Convert(frame, bspNames, ids));
        return new SceneRecording(frames, parsed.ModelNames, bspNames);
    }

    private static RecordedFrame Convert(SceneFileFrame frame, List<string> bspNames, Dictionary<int, int> objectIds)
    {
        // Pinned because the scene keeps a raw pointer into this array after the fixed block
        // below; the array must not move while the frame is kept.
        var world = GC.AllocateArray<SceneBspPlacement>(frame.World.Count, pinned: true);
        for (var i = 0; i < world.Length; i++)
        {
            var bsp = frame.World[i];
            var name = bspNames.IndexOf(bsp.Name);
            // A name gets the next index the first time any frame uses it.
            if (name < 0) { name = bspNames.Count; bspNames.Add(bsp.Name); }
            world[i] = new SceneBspPlacement(name, Vec3(bsp.Origin), bsp.Box[0], bsp.Box[1], bsp.Box[2], bsp.Box[3]);
        }
        var objects = GC.AllocateArray<SceneObject>(frame.Objects.Count, pinned: true);
        for (var i = 0; i < objects.Length; i++)
        {
            var o = frame.Objects[i];
            // A negative parent key means no parent. Other parent keys share the object id map, so
            // a parent keeps its id whether it is listed before or after its child.
            objects[i] = new SceneObject(Opaque(objectIds, o.Key), Kind(o.Kind), o.ModelId, Vec3(o.Position),
                Matrix(o.Matrix), o.Frame, o.Translucency, o.Visible, o.Light, o.PointLight,
                o.ParentKey < 0 ? SceneObjectId.None : Opaque(objectIds, o.ParentKey), o.AttachPoint,
                0, 0, default, o.FullyLit);
        }
        // BspLevel indexes this frame's placements. It becomes the shared BSP name index, or -1
        // when out of range.
        var bspLevel = frame.BspLevel >= 0 && frame.BspLevel < world.Length ? world[frame.BspLevel].BspId : -1;
        var camera = new SceneCamera(Vec3(frame.CameraPosition), Matrix(frame.ViewMatrix), frame.Zoom);
        var atmosphere = new SceneAtmosphere(new SceneColor(frame.Fade.R, frame.Fade.G, frame.Fade.B), frame.FadePercent, frame.Clock);
        unsafe
        {
            fixed (SceneObject* objectsPtr = objects)
            fixed (SceneBspPlacement* worldPtr = world)
            {
                var scene = new SceneFrame(frame.TimeMs, frame.Spoke, bspLevel, camera, atmosphere,
                    objectsPtr, objects.Length, worldPtr, world.Length, null, 0);
                // The record holds both arrays, which keeps the scene's pointers valid for as long
                // as the frame is kept.
                return new RecordedFrame(frame.Number, objects, world, scene);
            }
        }
    }

    private static SceneObjectId Opaque(Dictionary<int, int> ids, int key)
    {
        if (!ids.TryGetValue(key, out var id)) { id = ids.Count; ids[key] = id; }
        return new SceneObjectId(id);
    }

    private static SceneObjectKind Kind(SceneFileObjectKind kind) => kind switch
    {
        SceneFileObjectKind.Item => SceneObjectKind.Item,
        SceneFileObjectKind.Creature => SceneObjectKind.Creature,
        SceneFileObjectKind.Prop => SceneObjectKind.Prop,
        SceneFileObjectKind.Effect => SceneObjectKind.Effect,
        _ => SceneObjectKind.Other,
    };

    private static SceneVec3 Vec3(float[] v) => new(v[0], v[1], v[2]);
    private static SceneMatrix Matrix(float[] m) => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
}

/// <summary>One decoded frame: its objects and BSP placements, with the scene that points into them.</summary>
public sealed record RecordedFrame(uint FrameNumber, SceneObject[] Objects, SceneBspPlacement[] World, SceneFrame Scene);

/// <summary>Plays a recording back as a frame source: frame N of the input is frame N of the file. A file shorter than the run keeps its last scene.</summary>
public sealed class SceneReplay(SceneRecording recording) : IFrameSource
{
    public SceneRecording Recording { get; } = recording;
    public int FrameCount => Recording.Frames.Count;

    public FrameOutput Advance(FrameInput input)
    {
        // FrameNumber is unsigned, and the index stops at the last frame: with 10 frames, input 25
        // reads frame 9.
        var index = (int)Math.Min(input.FrameNumber, (uint)(Recording.Frames.Count - 1));
        var frame = Recording.Frames[index];
        return new FrameOutput(frame.FrameNumber, 0, 0, frame.Scene);
    }
}
