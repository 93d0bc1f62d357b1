using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The per-backend seam beneath the shared host: everything that talks to a windowing or
/// audio library rather than drawing the game.
/// </summary>
internal interface IHostBackend : IDisposable
{
    /// <summary>
    /// Opens a window of the saved display settings, made ready for GPU presentation
    /// when <paramref name="forGpu"/> is set.
    /// </summary>
    IHostWindow OpenWindow(string title, DisplaySettings display, bool forGpu);

    /// <summary>Starts the GPU presentation.</summary>
    string StartGpu(IHostWindow window, DisplaySettings display);

    /// <summary>The walk view drawn into the window.</summary>
    IWalkDrawing WindowDrawing(IHostWindow window, Runner.Assets.SceneAssets assets,
        IReadOnlyList<string> modelNames, IReadOnlyList<string> bspNames,
        (int Width, int Height) picture, float gamma, int? clock);

    /// <summary>
    /// A walk view that draws into a picture rather than the window itself, with drawing
    /// options looked up by name.
    /// </summary>
    IWalkDrawing PictureDrawing(DisplaySettings display, Func<string, string> option,
        WalkGame game, Runner.Assets.SceneAssets assets,
        int width, int height);

    /// <summary>Opens the audio device.</summary>
    IGameSound OpenSound(Runner.Assets.IGameFiles files, SoundSettings settings, bool mute);

    /// <summary>Opens the launcher window and its surface.</summary>
    QUAVIRA.Launcher.ILauncherSurface OpenLauncher(string title);

    /// <summary>Whether a shift key is down right now.</summary>
    bool ShiftHeld();

    /// <summary>Waits the given number of milliseconds.</summary>
    void Pause(uint milliseconds);

    /// <summary>Shows the operator an ordinary operating-system window with one OK button.</summary>
    void ShowMessage(IHostWindow window, string title, string text);

    /// <summary>Asks the operator a yes-or-no question in an ordinary operating-system window.</summary>
    bool Ask(IHostWindow window, string title, string question);

    /// <summary>Walks a tour across a list of maps, timing several frames of each and
    /// writing the timings out.</summary>
    void ProfileTour(GameSettings settings, MenuLayout layout, string skin, string save,
        string[] tour, int framesEach, string csv, string[] only);

    /// <summary>
    /// Takes a picture of every map on the tour and saves it under the given folder,
    /// on the GPU or the software renderer.
    /// </summary>
    void TourPictures(GameSettings settings, MenuLayout layout, string folder, string skin,
        string save, string[] tour, bool gpu);

    /// <summary>
    /// Checks the tactical map's picked tiles against the game's own pick of the same screen spot
    /// with the given camera.
    /// </summary>
    void CheckTacticalPicks(WalkGame game, Runner.Assets.SceneAssets assets, CameraMode mode);

    /// <summary>
    /// Runs the first <paramref name="frames"/> frames of <paramref name="script"/> and
    /// compares the picks made on them.
    /// </summary>
    void ComparePicks(WalkGame game, Runner.Assets.SceneAssets assets,
        Func<uint, FrameInput> script, uint frames);
}

/// <summary>
/// The cameras of the tactical view.
/// </summary>
internal enum CameraMode
{
    /// <summary>
    /// Party is the zero value, so `default(CameraMode)` picks the party camera.
    /// </summary>
    Party,
    Free,
    Overhead,
    Behind,
}
