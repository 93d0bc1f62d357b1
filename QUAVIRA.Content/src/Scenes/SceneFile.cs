/*
 * Parses a whole scene capture held in memory. After a two-word header check, it reads a stream of
 * chunks, each led by a type byte, until no bytes remain. A chunk either appends a model name,
 * replaces the current world table, or adds a frame. Each frame copies whichever world table was
 * read last, so chunk order decides which table a frame gets. Object records have a fixed size,
 * and each object's kind comes from its id range or the top byte of its tag.
 */
using System.Collections.Immutable;
using System.Text;
using JetBrains.Annotations;

namespace QUAVIRA.Content.Scenes;

/// <summary>One rendered frame of a Wild West Capture. Positions are the game's own coordinates.</summary>
[PublicAPI]
public sealed record SceneFileFrame(
    uint Number,
    uint TimeMs,
    int Spoke,
    int BspLevel,
    (byte R, byte G, byte B) Fade,
    int FadePercent,
    int Clock,
    float[] CameraPosition,
    float[] ViewMatrix,
    float Zoom,
    IReadOnlyList<SceneFileBsp> World,
    IReadOnlyList<SceneFileObject> Objects
);

/// <summary>A parsed WWSC file, in frame order.</summary>
[PublicAPI]
public sealed record SceneFile(
    IReadOnlyList<string> ModelNames,
    IReadOnlyList<SceneFileFrame> Frames
);

/// <summary>Reads the NNNN.bin files under world/*/scenes/.</summary>
[PublicAPI]
public static class SceneFileReader {
    /// <summary>
    /// Both header words are compared against the first two 32-bit reads. ObjectBytes is the exact
    /// size of one object record read in ReadFrame: 4+4+12+36+4+4+6+4+4+4 = 82.
    /// </summary>
    private const uint Magic = 0x43535757;
    private const uint Version = 2;
    private const int ObjectBytes = 82;

    /// <summary>
    /// The translucency level sits in the flags byte's upper nibble, and bit value 2 marks
    /// full-bright, so flags 0x52 give translucency 5 with full-bright set.
    /// </summary>
    private const int TranslucencyShift = 4;
    private const int FullBrightBit = 2;

    /// <summary>
    /// Ids in the half-open range [0x10000, 0x20000) are treated as effects whatever their tag
    /// says.
    /// </summary>
    private const int EffectIdBase = 0x10000;
    private const int TerrainObjectIdBase = 0x20000;

    /// <summary>
    /// Parses the bytes of a binary scene file.
    /// </summary>
    ///
    /// <param name="file">
    /// Whole file in memory.
    /// </param>
    ///
    /// <returns>
    /// The file, in order.
    /// </returns>
    ///
    /// <exception cref="SceneFileFormatException">
    /// The file is not a WWSC version 2 scene file, or a record is cut off.
    /// </exception>
    public static SceneFile Parse(ReadOnlyMemory<byte> file) {
        var reader = new ByteReader(file, "scene file");
        // Because of short-circuiting, the version word is only read when the magic matches.
        if (reader.ReadUInt32() != Magic || reader.ReadUInt32() != Version) {
            throw reader.Fail("not a WWSC version 2 scene file");
        }

        var names = new List<string>();
        var frames = new List<SceneFileFrame>();
        var world = new List<SceneFileBsp>();
        while (reader.Remaining > 0) {
            switch (reader.ReadByte()) {
                case 1: {
                    var index = reader.ReadUInt32();
                    // Indices must run 0, 1, 2… with no gaps, so each name's list position equals
                    // its index, and any duplicate or skipped index fails.
                    if (index != names.Count) throw reader.Fail("model names out of order");
                    // The name is ASCII with a 16-bit length prefix.
                    names.Add(Encoding.ASCII.GetString(reader.Take(reader.ReadUInt16())));
                    break;
                }
                case 2:
                    frames.Add(ReadFrame(reader, world));
                    break;
                case 3:
                    // Later frames see the new table, while frames already read keep the copy they
                    // took.
                    world = ReadWorldTable(reader);
                    break;
                default:
                    throw reader.Fail("unknown chunk");
            }
        }

        return new SceneFile(names, frames);
    }

    // The table is replaced wholesale whenever one is written, before the frame that carries it.
    private static List<SceneFileBsp> ReadWorldTable(ByteReader reader) {
        // This leading 32-bit word is read and discarded.
        reader.ReadUInt32();

        var count = reader.ReadInt32();
        var world = new List<SceneFileBsp>(count);
        for (var i = 0; i < count; i++) {
            var name = Encoding.ASCII.GetString(reader.Take(reader.ReadByte()));
            world.Add(new SceneFileBsp(name, Floats(reader, 3), Floats(reader, 4)));

            // Each entry ends with a 32-bit value that is discarded.
            reader.ReadInt32();
        }

        return world;
    }

    private static SceneFileFrame ReadFrame(ByteReader reader, List<SceneFileBsp> world) {
        var number = reader.ReadUInt32();
        var timeMs = reader.ReadUInt32();
        var spoke = reader.ReadInt32();
        var bspLevel = reader.ReadInt32();
        // This 32-bit field between the level and the fade is skipped.
        reader.ReadUInt32();

        var fade = reader.ReadUInt32();
        var fadePercent = reader.ReadInt32();
        var clock = reader.ReadInt32();

        var cameraPosition = Floats(reader, 3);
        var viewMatrix = Floats(reader, 9);
        // These 36 bytes after the view matrix are skipped unread.
        reader.Take(36);
        var zoom = reader.ReadSingle();

        var count = reader.ReadInt32();
        // Dividing instead of multiplying avoids overflow. With 820 bytes left, at most 10 objects
        // pass, and a negative count fails before any allocation.
        if (count < 0 || count > reader.Remaining / ObjectBytes) {
            throw reader.Fail("object count past the end of the file");
        }

        var objects = new List<SceneFileObject>(count);
        for (var i = 0; i < count; i++) {
            var id = reader.ReadInt32();
            var bspLevelIndex = reader.ReadInt32();
            var position = Floats(reader, 3);
            var orientation = Floats(reader, 9);
            var spriteIndex = reader.ReadInt32();

            var sceneTag = reader.ReadUInt32();
            // The bytes around flags, and the two 16-bit values below, are skipped to keep the
            // 82-byte layout.
            reader.ReadByte();
            var flags = reader.ReadByte();
            reader.ReadByte();
            var animation = reader.ReadByte();
            var animationFrame = reader.ReadSByte();
            var lightIntensity = reader.ReadSByte();
            reader.ReadInt16();
            reader.ReadInt16();

            var modelIndex = reader.ReadInt32();
            var skinIndex = reader.ReadInt32();

            objects.Add(new SceneFileObject(
                id,
                KindOf(id, sceneTag),
                bspLevelIndex,
                position,
                orientation,
                spriteIndex,
                flags >> TranslucencyShift,
                animation != 0,
                animationFrame,
                lightIntensity,
                modelIndex,
                skinIndex,
                (flags & FullBrightBit) != 0
            ));
        }

        // The fade word is packed as red in bits 16–23, green in bits 8–15 and blue in the low
        // byte, so 0x00FF8000 gives (255, 128, 0).
        var backgroundFade = (byte)(fade >> 16);
        return new SceneFileFrame(number, timeMs, spoke, bspLevel,
            (backgroundFade, (byte)(fade >> 8), (byte)fade),
            fadePercent, clock, cameraPosition, viewMatrix, zoom,
            ImmutableArray.Create(world.ToArray()), objects);
    }

    /// <summary>
    /// The effect id range is checked first. Other ids are classified by the tag's top byte, so tag
    /// 0x20001234 gives Creature and unlisted bytes give Other.
    /// </summary>
    private static SceneFileObjectKind KindOf(int id, uint tag) => id switch {
        >= EffectIdBase and < TerrainObjectIdBase => SceneFileObjectKind.Effect,
        _ => (tag >> 24) switch {
            0x20 => SceneFileObjectKind.Creature,
            0x08 => SceneFileObjectKind.Prop,
            0x04 or 0x10 or 0x40 => SceneFileObjectKind.Item,
            _ => SceneFileObjectKind.Other,
        }
    };

    /// <summary>
    /// Reads count consecutive 32-bit floats into a new array, in file order.
    /// </summary>
    private static float[] Floats(ByteReader reader, int count) {
        var values = new float[count];
        for (var i = 0; i < count; i++) values[i] = reader.ReadSingle();
        return values;
    }
}
