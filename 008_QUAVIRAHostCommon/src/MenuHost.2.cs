using QUAVIRA.Game;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Common;

internal sealed partial class MenuHost
{
    /// <summary>The plain main menu as the folders stand: Continue and Load where the save folder holds a
    /// save, New Game where the game folder is there to start one from.</summary>
    private ListMenu MainList()
    {
        bool saved = _flow.Folder.Newest() is not null;
        return ListMenu.Main(canContinue: saved, canStartNew: Directory.Exists(_settings.Paths.GameFolder), canLoad: saved);
    }

    /// <summary>A screen's hash: the digest of a frame that shows that screen and nothing else, so two
    /// screens hash alike exactly when they show alike.</summary>
    private static ulong ScreenHash(in ScreenFrame frame)
    {
        var output = new FrameOutput(0, 0, 0, default) { Screen = frame };
        return FrameHasher.Hash(in output);
    }
}
