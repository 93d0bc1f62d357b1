using QUAVIRA.Content.Text;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Menus;

/// <summary>The front menu of the original: a logo, its buttons, and the credits</summary>
public sealed class FrontScreen
{
    readonly MainMenu _menu;
    readonly SoundCues _sounds = new();
    readonly SoundFrameBuffer _soundFrame = new();
    readonly ScreenFrameBuffer _frame = new(160, 4096);
    FrontScreen(StringTable strings) => _menu = new MainMenu(strings, MainMenu.ClassicButton, _sounds);
    /// <summary>
    /// Without D6STRING.DAT there is no string table for the menu, so there is no front screen.
    /// </summary>
    public static FrontScreen? Open(IGameFiles files) => files.Exists("D6STRING.DAT") ? new(TextReaders.ReadStrings(files.Read("D6STRING.DAT"))) : null;
    /// <summary>What was chosen on the turn, if anything was</summary>
    public FrontChoice Choice => _menu.Chosen switch { FrontCommand.Start => FrontChoice.Start, FrontCommand.Intro => FrontChoice.Intro, FrontCommand.Quit => FrontChoice.Quit, _ => FrontChoice.None };
    /// <summary>Whether the credits are showing, in which case Escape goes back to the front menu</summary>
    public bool TakesEscape => _menu.Picture == FrontPicture.Credits;
    /// <summary>Back to the logo</summary>
    public void Reopen() => _menu.Reopen();
    /// <summary>The logo itself, which is what the front menu is till somebody touches something</summary>
    public ScreenFrame Logo() => _frame.Frame(ScreenKind.Front, 0, 0, Array.Empty<QUAVIRA.Core.Screens.ScreenElement>());
    /// <summary>A turn of the menu, with the pointer and what was read off the keyboard</summary>
    public ScreenFrame Turn(short x, short y, PointerButtons buttons, uint ms, TypedKeys typed)
    {
        _menu.Turn(new(x, y, (ScreenButtons)buttons), (int)ms, typed.ToArray());
        // Credits are handled here and never reported, because Choice maps Credits to None.
        // Callers only ever see Start, Intro or Quit.
        if (_menu.Chosen == FrontCommand.Credits) _menu.ShowCredits();
        return _frame.Frame(ScreenKind.Front, (int)_menu.Picture, 0, _menu.Layout.Elements);
    }
    /// <summary>What was asked of the sound since the last account</summary>
    public SoundFrame TakeSounds() => _soundFrame.Frame(_sounds.Take());
}
