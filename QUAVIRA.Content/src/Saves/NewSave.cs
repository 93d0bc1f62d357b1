/*
 * Builds the blocks of a new save from a SaveGame: one state block, one name and status text pair
 * per party slot, and one block per member. State writes the party layout as runs of six ints,
 * followed by camera data, fixed light defaults, the clock, world data and fountain space.
 * MemberBlock appends zero and -1 defaults after each record and passes the result to
 * SaveGameWriter.LayMember.
 */
using System.Buffers.Binary;
using System.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Content.Saves;

public static class NewSave
{
    private const int Members = 6;
    private const int SixInts = 6;
    private const int BallGlows = 9;
    private const int LightArrays = 7, TextBytes = 16, SpellMemories = 5, Unset = -1;
    public const int Fountains = 17;
    private const int NameAt = 8, LifeStateAt = 412, RecordBytes = 10232, AttachSlots = 28, Vector = 12;

    public static SaveFile Blocks(SaveGame game, byte[]? world, Func<int, string> statusText)
    {
        var state = State(game, world);
        // A party slot with no matching member gets an empty record, which MemberTexts turns into
        // an empty name and the status text for life value 0.
        var texts = MemberTexts(game.PartySlots.Select(s => game.Members.FirstOrDefault(m => m.Slot == s)?.Record.ToArray() ?? []).ToList(), statusText);
        var blocks = new SaveFile { State = state, MemberTexts = texts };
        foreach (var m in game.Members) blocks.MemberBlocks[m.Slot] = MemberBlock(m);
        return blocks;
    }

    public static List<(byte[] Name, byte[] Status)> MemberTexts(IReadOnlyList<byte[]> records, Func<int, string> statusText)
    {
        var buffer = new byte[TextBytes];
        var texts = new List<(byte[] Name, byte[] Status)>();
        foreach (var record in records)
        {
            // Record bytes 8 to 23 hold the name; a record shorter than 24 bytes gives an empty
            // name.
            var name = record.Length >= 24 ? record.AsSpan(8, TextBytes).ToArray() : [];
            Copy(buffer, name);
            var nameField = buffer.ToArray();
            // A length above 0x19D guarantees that both bytes of the life word at 0x19C exist;
            // otherwise life is 0.
            var life = record.Length > 0x19D ? BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(0x19C)) : 0;
            Copy(buffer, Encoding.Latin1.GetBytes(statusText(life)));
            texts.Add((nameField, buffer.ToArray()));
        }
        return texts;
    }

    private static void Copy(byte[] buffer, ReadOnlySpan<byte> text)
    {
        // The text ends at its first zero byte or at its end, and is then cut to 15 bytes so the
        // 16-byte buffer keeps room for a terminator. A 20-byte name with no zero keeps bytes 0 to
        // 14 and gets 0 at index 15.
        int length = text.IndexOf((byte)0) is var n && n >= 0 ? n : text.Length;
        length = Math.Min(length, buffer.Length - 1);       // room for the terminator
        text[..length].CopyTo(buffer);
        buffer[length] = 0;
    }

    public static byte[] State(SaveGame game, byte[]? world)
    {
        int occupied = game.PartySlots.Count;
        using var bytes = new MemoryStream();
        using var w = new BinaryWriter(bytes);
        w.Write(game.Spoke);
        w.Write(occupied);
        // Each Ints call writes exactly six ints. With four members the occupied flags are
        // 1,1,1,1,0,0 and the vacancy flags are 0,0,0,0,1,1; slots past the sixth are not written.
        Ints(w, i => i < occupied ? game.PartySlots[i] : 0);
        Ints(w, i => i < occupied ? 1 : 0);
        Ints(w, i => i >= occupied ? 1 : 0);
        Ints(w, _ => 0);
        Ints(w, i => At(game.BannerLeaders, i));
        Ints(w, _ => 0);
        Ints(w, _ => 0);
        Ints(w, i => At(game.ReadyModes, i));
        Ints(w, i => At(game.ReadyData, i));
        Ints(w, i => At(game.ReadyTargets, i));
        Ints(w, _ => 0);
        Ints(w, _ => 0);
        Ints(w, _ => 0);
        w.Write(occupied > 0 ? game.PartySlots[0] : 0);
        w.Write(game.Steered);
        w.Write(game.CameraMan);
        for (int i = 0; i < 6; i++)
        {
            var v = i < game.CameraRotation.Count ? game.CameraRotation[i] : default;
            w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
        }
        w.Write(game.OwnCamera ? 1 : 0);
        // Two runs of nine shorts, each run a 1 followed by eight zeros.
        for (int round = 0; round < 2; round++)
            for (int i = 0; i < BallGlows; i++)
                w.Write((short)(i == 0 ? 1 : 0));
        for (int i = 0; i < LightArrays; i++)
            Ints(w, _ => 0);
        w.Write(game.WorldClockSeconds);
        // A world buffer is used only if it is exactly 5416 bytes; otherwise a new one is made. In
        // both cases the first four bytes are skipped.
        w.Write((world is { Length: 5416 } ? world : WorldData.New()).AsSpan(4));
        w.Write(Fountains);
        // The fountain count is followed by 17 × 24 = 408 zero bytes.
        w.Write(new byte[Fountains * 24]);
        w.Flush();
        return bytes.ToArray();
    }

    public static byte[] MemberBlock(SavedMember member)
    {
        using var bytes = new MemoryStream();
        using var w = new BinaryWriter(bytes);
        // A record of any other length is replaced by 10232 zero bytes, so the block always starts
        // with a full-size record. The fixed tail brings the block to 10766 bytes before
        // LayMember.
        w.Write(member.Record.Count == MemberRecordBytes.Size ? member.Record.ToArray() : new byte[MemberRecordBytes.Size]);
        w.Write(new byte[21 * 4]);
        w.Write(new byte[11 * 4]);
        for (int i = 0; i < SpellMemories; i++) w.Write(Unset);
        w.Write(0); w.Write(0);
        w.Write(new byte[302]);
        w.Write(new byte[TextBytes]);
        w.Write(0);
        w.Write(Unset);
        w.Write(0);
        w.Write(Unset);
        w.Write(0);
        w.Write(0);
        w.Write(0);
        w.Write((byte)0);
        w.Write((short)Unset);
        w.Write((short)Unset);
        w.Write(new byte[23]);
        w.Write(0);
        w.Flush();
        return SaveGameWriter.LayMember(bytes.ToArray(), member);
    }

    /// <summary>
    /// Missing entries are written as 0, so a short list still fills its six-int run.
    /// </summary>
    private static int At(IReadOnlyList<int> values, int i) => i < values.Count ? values[i] : 0;

    private static void Ints(BinaryWriter w, Func<int, int> value)
    {
        for (int i = 0; i < Members; i++) w.Write(value(i));
    }
}
