using QUAVIRA.Host.Sdl;
using QUAVIRA.Tests.HostCommon;
using Xunit;

namespace QUAVIRA.Tests.HostSdl;

/// <summary>Scene recordings through <see cref="ScenePictures.Run"/> as the program starts it; the
/// console is the process's, so these take turns with the start's tests.</summary>
[Collection(nameof(StartTests))]
public sealed class ScenePicturesTests : IDisposable
{
    readonly string _file = Path.GetTempFileName();

    public void Dispose() => File.Delete(_file);

    /// <summary>A scene file whose frames hold no objects, the camera standing at x of each frame.</summary>
    static byte[] Scene(params float[] cameraX)
    {
        using var bytes = new MemoryStream();
        using var write = new BinaryWriter(bytes);
        write.Write(0x43535757u);
        write.Write(2u);
        for (int frame = 0; frame < cameraX.Length; frame++)
        {
            write.Write((byte)2);
            // Number, time, spoke, BSP level, a skipped word, fade, fade percent, clock.
            foreach (int word in new[] { frame, frame * 16, 0, -1, 0, 0, 0, 0 })
                write.Write(word);
            // The camera's place, its view matrix, 36 skipped bytes and the zoom.
            write.Write(cameraX[frame]);
            write.Write(new byte[8 + 36 + 36]);
            write.Write(1f);
            write.Write(0);
        }
        return bytes.ToArray();
    }

    [Fact]
    public void The_still_runs_of_a_scene_file_are_listed()
    {
        File.WriteAllBytes(_file, Scene([.. Enumerable.Repeat(1f, 3), .. Enumerable.Repeat(5f, 22)]));
        string[] arguments = ["--scene", _file, "--list-still"];
        var printed = new StringWriter();
        var console = Console.Out;
        Console.SetOut(printed);
        try
        {
            ScenePictures.Run(name => arguments.SkipWhile(a => a != name).Skip(1).FirstOrDefault(), arguments);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal("still: frames 3 to 24 at SceneVec3 { X = 5, Y = 0, Z = 0 }", printed.ToString().Trim());
    }
}
