using QUAVIRA.Host.Common;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

public sealed class GameFilesTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("game-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_originals_files_are_found_whatever_their_case()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "Data"));
        File.WriteAllBytes(Path.Combine(_folder, "Data", "Spoke03.TMR"), [1, 2, 3]);
        var files = new DirectoryGameFiles(_folder);

        Assert.True(files.Exists("DATA/spoke03.tmr"));
        Assert.Equal(new byte[] { 1, 2, 3 }, files.Read("data/SPOKE03.TMR"));
        Assert.False(files.Exists("data/spoke04.tmr"));
        Assert.ThrowsAny<IOException>(() => files.Read("data/spoke04.tmr"));
    }

    [Fact]
    public void A_save_is_written_over_the_file_there_in_whatever_case()
    {
        File.WriteAllBytes(Path.Combine(_folder, "GAME00.SAV"), [1]);
        var saves = new DirectorySaveFolder(_folder);

        saves.Write(0, [7, 7]);

        string only = Assert.Single(Directory.GetFiles(_folder));
        Assert.Equal("GAME00.SAV", Path.GetFileName(only));
        Assert.Equal(new byte[] { 7, 7 }, saves.Read(0));
    }
}
