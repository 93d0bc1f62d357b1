using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>
/// The program's flow on a memory player folder. A walk, a town and a new game all open the
/// original's executable, whose hash check no test file passes, so these rules are read where
/// the flow stands before that: what it notes, which screen it is on.
/// </summary>
public class FlowTests
{
    /// <summary>An install with none of the original's files.</summary>
    private sealed class NoFiles : IGameFiles
    {
        public bool Exists(string path) => false;
        public byte[] Read(string path) => throw new FileNotFoundException(path);
    }

    /// <summary>Where the flow said each walk starts from.</summary>
    private sealed class Notes : IWalkStartNote
    {
        public List<byte[]> Saves { get; } = [];
        public List<string> Elsewhere { get; } = [];
        public void FromSave(byte[] save) => Saves.Add(save);
        public void FromElsewhere(string where) => Elsewhere.Add(where);
    }

    private static ProgramFlow Flow(MemorySaveFolder folder, Notes notes) =>
        new(new NoFiles(), folder, () => 1u, null!) { StartNote = notes };

    [Fact]
    public void Continue_with_no_save_starts_nothing_and_says_so()
    {
        var notes = new Notes();
        var flow = Flow(new MemorySaveFolder(new Dictionary<int, byte[]>(), DateTime.Now), notes);

        Assert.False(flow.Continue());
        Assert.Equal(ProgramStage.Front, flow.Stage);
        Assert.Null(flow.Walk);
        Assert.Empty(notes.Saves);
    }

    [Fact]
    public void Continue_starts_the_save_written_last()
    {
        var notes = new Notes();
        var folder = new MemorySaveFolder(new Dictionary<int, byte[]> { [1] = [1], [4] = [4] }, DateTime.Now);
        // Written after the others, so it is the newest though its slot is the lowest.
        byte[] newest = [9, 9];
        folder.Write(0, newest);
        var flow = Flow(folder, notes);

        // The walk is noted as starting from the save before the save is opened, and opening it
        // needs the executable.
        Assert.ThrowsAny<Exception>(() => flow.Continue());
        Assert.Same(newest, Assert.Single(notes.Saves));
    }

    [Fact]
    public void A_load_escaped_from_the_front_goes_back_to_the_front_with_nothing_started()
    {
        var notes = new Notes();
        var flow = Flow(new MemorySaveFolder(new Dictionary<int, byte[]>(), DateTime.Now), notes);
        flow.OpenLoad();
        Assert.Equal(ProgramStage.Load, flow.Stage);

        // The load screen's exit, pressed in its middle.
        ScreenFrame frame = flow.Load!.Turn(0, 0, PointerButtons.None, 16, default);
        ScreenElement exit = frame.ElementSpan.ToArray()
            .First(e => ScreenCommandNames.Of(frame.Kind, e.Command) == "Exit");
        flow.Load.Turn((short)((exit.Left + exit.Right) / 2), (short)((exit.Top + exit.Bottom) / 2),
            PointerButtons.LeftPressed, 16, default);
        flow.LoadTurned();

        Assert.Equal(ProgramStage.Front, flow.Stage);
        Assert.Null(flow.Load);
        Assert.Null(flow.Walk);
        Assert.Empty(notes.Saves);
    }
}
