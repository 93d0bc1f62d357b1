/*
 * Input with no fields; the launcher's loop rereads the surface's size on each pass.
 */
namespace QUAVIRA.Launcher;

public sealed record SurfaceResized() : LauncherInput;
