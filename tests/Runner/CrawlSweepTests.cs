using QUAVIRA.Host.Common;
using QUAVIRA.Tests.HostCommon;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>The crawls and the sweep through <see cref="MenuHost.Start"/> as Main joins them, over a game folder
/// whose executable is made here, so every walk stops at its hash check.</summary>
public sealed class CrawlSweepTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("crawl-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_crawl_with_neither_roster_nor_save_is_refused()
    {
        string script = Path.Combine(_folder, "tavern.txt");

        Assert.Equal(2, StartTests.Start("--crawl", script, "--building", "Tavern", "--game", _folder, "--saves", _folder));
        Assert.False(File.Exists(script));
    }

    [Fact]
    public void The_sweep_notes_an_unknown_area_and_every_level_entry_stops_at_the_executable()
    {
        // A save with its header, its texts and the party state, no member and no spoke.
        var save = new MemoryStream();
        var w = new BinaryWriter(save);
        foreach (int word in new[] { 320, 0, 0, 84, 228 }) w.Write(word);
        w.Write(new byte[16 * 4 + 80 + 64]);
        foreach (int word in new[] { -1, 2, 4, 1, 0, 0, 0, 0 }) w.Write(word);
        w.Write(new byte[6032 - 32]);
        File.WriteAllBytes(Path.Combine(_folder, "game00.sav"), save.ToArray());
        File.WriteAllBytes(Path.Combine(_folder, "deep6.exe"), [0x4d, 0x5a]);
        string csv = Path.Combine(_folder, "sweep.csv");

        Assert.Equal(0, StartTests.Start("--sweep-areas", "nowhere,level", "--sweep-csv", csv,
            "--save", Path.Combine(_folder, "game00.sav"), "--game", _folder));

        string[] rows = File.ReadAllLines(csv);
        Assert.Contains("\"nowhere\",\"-\",\"NOTE\",\"no such area\"", rows);
        var stopped = rows.Where(r => r.StartsWith("\"level\"") && r.Contains("\"EXCEPTION\"")).ToList();
        Assert.Equal(16, stopped.Count);
        Assert.All(stopped, r => Assert.Contains("deep6.exe: unsupported executable", r));
    }
}
