using QUAVIRA.Host.Common;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

/// <summary>The settings menus over the plain main menu, driven by a scripted run.</summary>
[Collection(nameof(StartTests))]
public sealed class SettingsMenuTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("settings-menu-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_window_size_stepped_and_applied_in_the_settings_is_in_the_settings_file()
    {
        string settings = Path.Combine(_folder, "settings.json");
        // Settings (the first usable line without a game), the window size a step up, then up past the rows to Apply.
        Assert.Equal(0, StartTests.Start("--settings", settings, "--plain-menus", "--menu-keys", "start:enter,down,right,up,up,up,up,enter", "--max-turns", "12"));

        Assert.Equal((1600, 900), (SettingsFile.Read(settings).Display.Width, SettingsFile.Read(settings).Display.Height));
    }
}
