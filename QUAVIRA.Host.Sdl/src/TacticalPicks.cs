using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// Check in the tactical view, the classic one and the window: what an item, a creature and a door are and whether
/// the pixel each shows reaches them.
/// </summary>
static class TacticalPicks {
    /// <summary>
    /// 150 frames at 33 ms is about 5 s of game time for the click to play out.
    /// </summary>
    const int Width = 1280, Height = 720, FramesAfterClick = 150;
    const uint FrameMs = 33;
    const uint CreatureTag = 0x2000_0000u, EntityTag = 0x8000_0000u;

    public static void Run(WalkGame game, SceneAssets assets, GpuDevice gpu, CameraMode mode) {
        using var renderer = new GpuRenderer(gpu, assets, game.ModelNames, game.BspNames);
        uint frame = 0;
        var output = game.Frame(Idle(frame++));
        // Something to pick: drop an item where the party looks, then let a few frames pass.
        DropAnItem(game, output.Scene);
        // Frames 1 to 4 run idle, so the dropped item settles into the scene before it is read.
        for (; frame < 5; frame++) output = game.Frame(Idle(frame));
        var scene = output.Scene;
        var view = ViewPoint.Of(scene.Camera);
        var debugCamera = new DebugCamera();
        debugCamera.Select(mode, ref view);
        var tactical = debugCamera.View(ref view, default, 0, 0);
        var targets = new List<(string Kind, int Code, Vector3 At)>();
        var monster = Nearest(scene, view.Eye, SceneObjectKind.Creature, scene.PartyCount);
        if (monster.HasValue) targets.Add(("creature", ScenePick.Object(monster.GetValueOrDefault().Id), Middle(monster.GetValueOrDefault())));
        var item = Nearest(scene, view.Eye, SceneObjectKind.Item, 0);
        if (item.HasValue) targets.Add(("item", ScenePick.Object(item.GetValueOrDefault().Id), Middle(item.GetValueOrDefault())));
        foreach (var door in Doors(game, assets, scene, view.Eye)) targets.Add(("door", door.Code, door.At));
        foreach (var target in targets) {
            var pixel = Project(tactical, target.At);
            if (pixel is null) {
                Console.WriteLine($"{target.Kind}: {target.Code:X8} at {Show(target.At)} is off the {mode} view");
                continue;
            } 
            var seen = renderer.Pick(scene, Width, Height, pixel.GetValueOrDefault(), tactical);
            var inWindow = renderer.Pick(scene, Width, Height, pixel.GetValueOrDefault(), null);
            Console.WriteLine($"{target.Kind}: expected {target.Code:X8} at {Show(target.At)} pixel {pixel.GetValueOrDefault().X},{pixel.GetValueOrDefault().Y}: tactical {seen:X8} tag {game.Scene.TagOf(seen):X8} {(seen == target.Code ? "HIT" : "MISS")}; classic {inWindow:X8}");
        }
        // And to act on them: click each one, the way the window's button does, and watch what comes of it.
        foreach (var target in targets) Click(game, ref frame, target.Kind, target.Code);
    }

    /// <summary>A click as the click does: on the <see cref="WalkGame.PickCode"/> the window would have sent.</summary>
    static void Click(WalkGame game, ref uint frame, string kind, int code) {
        var before = game.Frame(Idle(frame++));
        var items = Count(before.Scene, SceneObjectKind.Item);
        var lines = game.LastOverlay.Lines.Count;
        // Read before the click, so it is the tag the pick had when pressed.
        var tag = game.Scene.TagOf(code);
        // The first frame has the press; the frames after it keep the pick without the button, so what the click
        // started can play out.
        var first = new FrameInput(frame++, FrameMs, 1024, 0, 0, code) { PickSource = PickSource.Tactical };
        var output = game.Frame(first);
        // Captured right after the press frame, before the follow-up frames change it.
        var targetOnPress = WalkChecks.FrameTarget(game);
        var switches = WalkChecks.SwitchesOn(game);
        var invisible = new HashSet<(int Bsp, int Model)>();
        for (var i = 0; i < FramesAfterClick; i++) {
            output = game.Frame(new(frame++, FrameMs, 0, 0, 0, code) { PickSource = PickSource.Tactical });
            // Every building sub-model the scene moved while the click played out.
            foreach (var placement in output.Scene.ModelSpan) invisible.Add((placement.BspId, placement.Model));
        }
        // Skips at most the lines present before the click, but always keeps the last three: 10
        // lines before and 12 now skips 9, 10 before and 20 now skips 10, and fewer than 3 now
        // skips none. Blank lines are dropped.
        var overlay = game.LastOverlay.Lines.Skip(Math.Max(0, Math.Min(lines, game.LastOverlay.Lines.Count - 3))).Where(l => l.Trim().Length > 0).ToList();
        var after = output.Scene;
        var afterCount = Count(after, SceneObjectKind.Item);
        // Only a building sub-model code gets a list, and only of models in that same building.
        // Any other target prints an empty list.
        var hidden = ScenePick.IsBspModel(code) ? string.Join(",", invisible.Where(m => m.Bsp == ScenePick.BspOf(code)).Select(m => m.Model).Order()) : "";
        Console.WriteLine($"click {kind} {code:X8} (tag {tag:X8}): the frame's target {targetOnPress:X8}; items in the scene {items} -> {afterCount}; the building's models moved: [{hidden}]; switches on {switches} -> {WalkChecks.SwitchesOn(game)}; screen {output.Screen.Kind}; lines: {string.Join(" | ", overlay)}");
    }

    static FrameInput Idle(uint frame) => new(frame, FrameMs, 0, 0, 0, -1);


    /// <summary>Drops an item on the floor where the party is looking.</summary>
    static void DropAnItem(WalkGame game, in SceneFrame scene) {
        var view = ViewPoint.Of(scene.Camera);
        // Straight ahead of the camera, level with the ground.
        var flat = Vector3.Normalize(new(view.Forward.X, 0, view.Forward.Z));
        // 1200 ahead on the flattened heading, and the drop call below puts it 600 under eye
        // height.
        var at = view.Eye + flat * 1200;
        var (kind, slot) = WalkChecks.DropLoot(game, at.X, at.Y - 600, at.Z);
        Console.WriteLine($"dropped item kind {kind} at {Show(at)}: slot {slot}");
    }

    /// <summary>
    /// Raised 150 so the projected pixel aims at the body, not the feet.
    /// </summary>
    static Vector3 Middle(in SceneObject o) => new(o.Position.X, o.Position.Y + 150, o.Position.Z);

    /// <summary>The building's sub-models the engine makes openable, as the scene knows the object.</summary>
    static List<(int Code, Vector3 At)> Doors(WalkGame game, SceneAssets assets, in SceneFrame scene, Vector3 eye) {
        var found = new List<(int Code, Vector3 At, int Bsp, float Distance)>();
        foreach (var placement in scene.PlacementSpan) {
            var building = assets.Building(game.BspNames[placement.BspId]);
            if (building is null) continue;
            // Sub-model 0 is never a candidate.
            for (var model = 1; model < building.ModelBatches.Count; model++) {
                var code = ScenePick.BspModel(placement.BspId, model);
                // Only sub-models whose tag carries the entity bit count as doors.
                if ((game.Scene.TagOf(code) & EntityTag) == 0) continue;
                var centre = Centre(building.ModelBatches[model]);
                if (centre is null) continue;
                var at = centre.GetValueOrDefault() + new Vector3(placement.Origin.X, placement.Origin.Y, placement.Origin.Z);
                found.Add((code, at, placement.BspId, Vector3.Distance(eye, at)));
            }
        }
        // With no entity sub-model found this is -1, which matches no placement since BspId
        // indexes BspNames, so the list comes back empty.
        var nearest = found.OrderBy(f => f.Distance).Select(f => f.Bsp).FirstOrDefault(-1);
        // Every entity model of the nearest building, the closest first.
        return found.Where(f => f.Bsp == nearest).OrderBy(f => f.Distance).Select(f => (f.Code, f.At)).ToList();
    }

    static Vector3? Centre(IReadOnlyList<MeshBatch> batches) {
        Vector3 sum = default;
        var count = 0;
        foreach (var batch in batches)
            for (var i = 0; i < batch.Vertices.Length; i += 8) {
                sum += new Vector3(batch.Vertices[i], batch.Vertices[i + 1], batch.Vertices[i + 2]);
                count++;
            }
        return count == 0 ? null : sum / count;
    }

    static (int X, int Y)? Project(in ViewPoint view, Vector3 at) {
        var clip = Vector4.Transform(new Vector4(at, 1), view.ViewProjection((float)Width / Height));
        // A point at or behind the eye has W <= 0 and cannot be projected.
        if (clip.W <= 0) return null;
        // Maps NDC to pixels, with Y flipped. NDC (0, 1) becomes column 640, row 0, and the cast
        // truncates toward zero.
        var x = (int)((clip.X / clip.W + 1) * Width / 2);
        var y = (int)((1 - clip.Y / clip.W) * Height / 2);
        // A point outside the 1280x720 frame counts as off the view, the same as behind it.
        return x < 0 || y < 0 || x >= Width || y >= Height ? null : (x, y);
    }

    static string Show(Vector3 v) => $"{v.X:F0},{v.Y:F0},{v.Z:F0}";

    /// <summary>
    /// The scene's object of the kind nearest the eye, the first <paramref name="skip"/> objects left out (the
    /// party, which leads the creatures); null when there is none.
    /// </summary>
    static SceneObject? Nearest(in SceneFrame scene, Vector3 eye, SceneObjectKind kind, int skip) {
        SceneObject? nearest = null;
        var best = float.MaxValue;
        var objects = scene.ObjectSpan;
        for (var i = Math.Max(0, skip); i < objects.Length; i++) {
            if (objects[i].Kind != kind) continue;
            var distance = Vector3.Distance(eye, new(objects[i].Position.X, objects[i].Position.Y, objects[i].Position.Z));
            if (distance < best) (nearest, best) = (objects[i], distance);
        }
        return nearest;
    }

    /// <summary>How many of the scene's objects are of the kind.</summary>
    static int Count(in SceneFrame scene, SceneObjectKind kind) {
        var count = 0;
        foreach (var o in scene.ObjectSpan) if (o.Kind == kind) count++;
        return count;
    }
}
