using System.Buffers.Binary;

namespace QUAVIRA.Content.Scripts;

/// <summary>The pak files of the NPCs' and the guildmasters' scripted dialogue.</summary>
public static class DialoguePak
{
    /// <summary>The NPC dialogue file's name.</summary>
    public const string NpcFile = "NPCDATA.PAK";

    /// <summary>The guildmaster dialogue file's name.</summary>
    public const string GuildFile = "GMDATA.PAK";

    /// <summary>The NPC file's directory slot count: a leading slot and three slots per NPC.</summary>
    public const int NpcSlots = 481;

    /// <summary>The NPCs sharing <see cref="NpcFile"/>.</summary>
    public const int Npcs = 160;

    /// <summary>The guildmaster file's directory slot count: a leading slot and three slots per guildmaster.</summary>
    public const int GuildSlots = 97;

    /// <summary>The guildmasters.</summary>
    public const int Guildmasters = 32;

    /// <summary>Reads a pak's directory slots; an empty slot is an empty array.</summary>
    /// <param name="file">The pak file's bytes.</param>
    /// <param name="slots">The directory's slot count.</param>
    /// <param name="name">The file's name for error reporting.</param>
    public static IReadOnlyList<byte[]> Slots(ReadOnlyMemory<byte> file, int slots, string name)
    {
        ByteReader reader = new(file, name);
        // Each slot is an offset and a length of 4 bytes each, so 481 slots need 3848 bytes and 97
        // slots need 776.
        if (file.Length < slots * 8)
        {
            throw reader.Fail($"shorter than its directory of {slots} slots");
        }

        byte[][] result = new byte[slots][];
        for (int i = 0; i < slots; i++)
        {
            uint offset = reader.ReadUInt32();
            uint length = reader.ReadUInt32();
            // A zero length means an empty slot whatever its offset, and that offset is not
            // checked.
            if (length == 0)
            {
                result[i] = Array.Empty<byte>();
            }
            else
            {
                // Long arithmetic keeps offset + length from wrapping past the check. Within the
                // file, both casts below fit an int.
                if ((long)offset + length > file.Length)
                {
                    throw reader.Fail($"slot {i} at {offset}+{length} outside the file");
                }

                result[i] = file.Slice((int)offset, (int)length).ToArray();
            }
        }

        // After slot 0 come three runs, one entry per NPC or guildmaster. NPC 5 uses slots 6, 166
        // and 326; guildmaster 5 uses 6, 38 and 70.
        return result;
    }

    /// <summary>One NPC's dialogue from the NPC file's slots.</summary>
    /// <param name="slots">The file's directory slots.</param>
    /// <param name="npc">The NPC's index.</param>
    public static QUAVIRA.Core.Scripts.DialogueScript Npc(IReadOnlyList<byte[]> slots, int npc) =>
        new(slots[1 + npc], ReadStrings(slots[1 + Npcs + npc], NpcFile), ReadStrings(slots[1 + (2 * Npcs) + npc], NpcFile));

    /// <summary>One guildmaster's dialogue from the guild file's slots; its third slot is taken whole as a one-string table.</summary>
    /// <param name="slots">The file's directory slots.</param>
    /// <param name="gm">The guildmaster's index.</param>
    public static QUAVIRA.Core.Scripts.DialogueScript Guildmaster(IReadOnlyList<byte[]> slots, int gm) =>
        new(slots[1 + gm], ReadStrings(slots[1 + Guildmasters + gm], GuildFile), new QUAVIRA.Core.Scripts.ScriptStrings([slots[1 + (2 * Guildmasters) + gm]]));

    /// <summary>Reads a string-table slot: a count, the count's offsets, the strings NUL-terminated.</summary>
    /// <param name="table">The slot's whole contents; an empty one is the empty table.</param>
    /// <param name="name">The table's name for error reporting.</param>
    public static QUAVIRA.Core.Scripts.ScriptStrings ReadStrings(byte[] table, string name)
    {
        if (table.Length == 0)
        {
            return QUAVIRA.Core.Scripts.ScriptStrings.Empty;
        }

        ByteReader reader = new(table, name);
        int count = reader.ReadInt32();
        // A negative count is rejected, and long arithmetic keeps 4 * count from overflowing.
        if (count < 0 || 4L + (4L * count) > table.Length)
        {
            throw reader.Fail($"string count {count} does not fit the table");
        }

        byte[][] strings = new byte[count][];
        for (int i = 0; i < count; i++)
        {
            // Offsets are read straight from the table; the reader serves only the count and the
            // errors.
            int offset = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4 + (4 * i)));
            // An offset must lie inside the table and have a NUL at or after it. Strings may share
            // bytes.
            int end = offset < 0 || offset >= table.Length ? -1 : Array.IndexOf(table, (byte)0, offset);
            if (end < 0)
            {
                throw reader.Fail($"string {i} at {offset} has no end inside the table");
            }

            // The end is exclusive, so the NUL is left out, and an offset pointing at a NUL gives
            // an empty string.
            strings[i] = table[offset..end];
        }

        return new QUAVIRA.Core.Scripts.ScriptStrings(strings);
    }
}
