using QUAVIRA.Host.Common;
using QUAVIRA.Runner.Menus;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

public sealed class SettingsFileTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    static GameSettings Wide(int width) => new GameSettings() with { Display = new DisplaySettings { Width = width } };

    [Fact]
    public void Settings_read_back_as_written_and_the_backup_stands_in_for_a_broken_file()
    {
        string path = Path.Combine(_folder, SettingsFile.FileName);
        SettingsFile.Write(path, Wide(1024));
        Assert.Equal(1024, SettingsFile.Read(path).Display.Width);

        // The second write keeps the first file as the backup.
        SettingsFile.Write(path, Wide(800));
        Assert.Equal(800, SettingsFile.Read(path).Display.Width);
        File.WriteAllText(path, "{ not json");
        Assert.Equal(1024, SettingsFile.Read(path).Display.Width);
    }

    [Fact]
    public void A_broken_file_is_not_kept_as_the_backup()
    {
        string path = Path.Combine(_folder, SettingsFile.FileName);
        SettingsFile.Write(path, Wide(1024));
        SettingsFile.Write(path, Wide(800));
        File.WriteAllText(path, "{ not json");

        // The broken file is replaced, and the good backup it would have pushed out stays.
        SettingsFile.Write(path, Wide(640));
        Assert.Equal(640, SettingsFile.Read(path).Display.Width);
        File.WriteAllText(path, "");
        Assert.Equal(1024, SettingsFile.Read(path).Display.Width);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void A_null_saves_folder_is_replaced_with_the_default_and_reported()
    {
        GameSettings settings = SettingsFile.FromJson("""{ "paths": { "saveFolder": null } }""", out var problems);

        Assert.Equal("", settings.Paths.SaveFolder);
        Assert.Single(problems);
    }
}
