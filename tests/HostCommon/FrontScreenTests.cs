using System.Text;
using QUAVIRA.Host.Common;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

/// <summary>The front screen, opened by the start on a game folder that holds the string table.</summary>
[Collection(nameof(StartTests))]
public sealed class FrontScreenTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("front-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>D6STRING.DAT in the layout TextReaders reads: a count, the id–offset pairs by id, then the NUL-ended texts.</summary>
    static byte[] StringFile(params (int Id, string Text)[] strings)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(strings.Length);
        int offset = 4 + 8 * strings.Length;
        foreach (var (id, text) in strings) { writer.Write(id); writer.Write(offset); offset += text.Length + 1; }
        foreach (var (_, text) in strings) { writer.Write(Encoding.Latin1.GetBytes(text)); writer.Write((byte)0); }
        return stream.ToArray();
    }

    /// <summary>A game folder that holds only the string table, with the four strings the menu asks for: Quit,
    /// Intro, Credits and Start.</summary>
    string Game()
    {
        string game = Directory.CreateDirectory(Path.Combine(_folder, "game")).FullName;
        File.WriteAllBytes(Path.Combine(game, "D6STRING.DAT"), StringFile((5039, "Leave"), (5043, "Opening"), (5044, "Makers"), (5147, "Begin")));
        return game;
    }

    [Fact]
    public void The_front_menu_shows_the_string_tables_texts_and_takes_credits_and_quit()
    {
        string game = Game();
        var menu = FrontScreen.Open(new DirectoryGameFiles(game))!.Turn(0, 0, PointerButtons.None, 45, default);
        Assert.Equal(["Leave", "Makers", "Opening", "Begin"], menu.ElementSpan.ToArray().Select(e => menu.TextOf(e).ToString()));

        var said = new StringWriter();
        var console = Console.Out;
        Console.SetOut(said);
        try
        {
            // Credits, then a click on the credits page (where Quit stands on the menu) goes back, then Quit.
            Assert.Equal(0, StartTests.Start("--settings", Path.Combine(_folder, "settings.json"), "--game", game,
                "--menu-clicks", "320,364;320,394;320,394", "--max-turns", "400"));
        }
        finally
        {
            Console.SetOut(console);
        }

        string output = said.ToString();
        Assert.Equal(3, output.Split("menu: a scripted click").Length - 1);
        Assert.Contains("front: Quit", output);
    }

    [Fact]
    public void A_first_start_that_may_not_write_the_intro_record_still_reaches_the_menu()
    {
        string game = Game();
        // The record's place is taken by a folder, so writing it is refused as it is in a folder without write access.
        Directory.CreateDirectory(Path.Combine(_folder, "INTROOFF.DAT"));

        Assert.Equal(0, StartTests.Start("--settings", Path.Combine(_folder, "settings.json"), "--game", game,
            "--menu-clicks", "320,394", "--max-turns", "400"));
    }
}
