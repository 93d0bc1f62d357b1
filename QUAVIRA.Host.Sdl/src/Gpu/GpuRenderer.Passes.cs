// A stand-in for the GPU frame's passes (the scene, sky, water, body and view passes). Their shaders are not part of
// this build, so GpuDevice.TryCreate reports "built without its shaders", the software renderer draws, and these
// passes never run. The stand-in lets the renderer's own code compile and run: it gathers the world's objects and
// the body's (for the pick), clears the target to the frame's fog and sky colour, clears the canvas's offscreen
// pictures, draws the canvas over the target, and reads the pick under the cursor. The shaded world is not drawn.
using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;
using SDL;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl.Gpu;

internal sealed partial class GpuRenderer
{
    /// <summary>
    /// Gathers the scene's objects into this frame's draws, anew on each call; the stand-in takes no account of
    /// inertia.
    /// </summary>
    void Collect(in SceneFrame scene, bool inertia) {
        _opaque.Clear();
        _masked.Clear();
        _translucent.Clear();
        _placed.Clear();
        _drawn.Clear();
        foreach (var o in scene.ObjectSpan) {
            AddObject(in o, pickable: true, show: false);
        }
    }

    /// <summary>Gathers the body object and the objects hung on it into the body's own lists.</summary>
    void CollectBody(in SceneFrame scene) {
        _bodyOpaque.Clear();
        _bodyMasked.Clear();
        if (BodyObject < 0) {
            return;
        }
        var body = new SceneObjectId(BodyObject);
        _collectingBody = true;
        foreach (var o in scene.ObjectSpan) {
            if (o.Id == body || o.Parent == body) {
                AddObject(in o, pickable: false, show: true);
            }
        }
        _collectingBody = false;
    }

    /// <summary>
    /// The frame's passes onto the target: cleared to the fog and sky colour (black without the world), the canvas
    /// drawn over it; true when the pick under the cursor was drawn for <see cref="ReadPick"/>.
    /// </summary>
    unsafe bool Passes(in SceneFrame scene, bool world, in ViewPoint display, SDL_GPUCommandBuffer* commands,
        SDL_GPUTexture* target, int width, int height, (int X, int Y)? cursor, ViewPoint? pickThrough) {
        var counts = (0, 0L);
        // The canvas's offscreen pictures have nothing drawn into them, so they show cleared.
        if (Canvas.ViewTarget != null) {
            counts = Add(counts, Cleared(commands, Canvas.ViewTarget));
        }
        if (Canvas.BodyTarget != null) {
            counts = Add(counts, Cleared(commands, Canvas.BodyTarget));
        }
        foreach (var (name, _) in Canvas.AskedModels) {
            counts = Add(counts, Cleared(commands, Canvas.Target(name)));
        }

        var clear = world ? _atmosphere.For(in scene, Clock).Clear : default;
        var colour = new SDL_GPUColorTargetInfo {
            texture = target,
            clear_color = new SDL_FColor { r = clear.X, g = clear.Y, b = clear.Z, a = 1 },
            load_op = SDL_GPULoadOp.SDL_GPU_LOADOP_CLEAR,
            store_op = SDL_GPUStoreOp.SDL_GPU_STOREOP_STORE,
        };
        var pass = SDL_BeginGPURenderPass(commands, &colour, 1, null);
        Canvas.Draw(commands, pass);
        SDL_EndGPURenderPass(pass);
        counts = Add(counts, (Canvas.Draws, 0));
        LastCounts = (counts.Item1, counts.Item2, _uploads.LastBytes);

        if (!world || cursor is not { } at) {
            return false;
        }
        // Without a view to pick through, the scene camera's own view is used, as Pick does.
        DrawPick(in scene, commands, width, height, at, pickThrough ?? ViewPoint.Of(scene.Camera));
        return true;
    }
}
