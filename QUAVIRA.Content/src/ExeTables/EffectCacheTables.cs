namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// Facts read from the shipped executable's localized file-name table.
///
/// Each table entry points at code that loads a name's address with
/// <c>mov esi, imm32</c>, optionally after a <c>mov ecx, imm32</c>; the
/// address names a '\0'-terminated string.
/// </summary>
public static class EffectCacheTables
{
    /// <summary>The table's entries.</summary>
    public const int Items = 94;

    /// <summary>The table's first dword at deep6.exe.</summary>
    private const uint JumpTable = 0x5A2F28;

    private const byte MovEsi = 0xBE;
    private const byte MovEcx = 0xB9;
    private const int MovEcxLength = 5;

    /// <summary>A file name's buffer holds 64 bytes.</summary>
    private const int MostNameLength = 64;

    /// <summary>
    /// The localized file names, in table order; an entry without the load
    /// is empty.
    /// </summary>
    public static IReadOnlyList<string> FileNames(ExeImage exe)
    {
        var names = new string[Items];
        for (var i = 0; i < Items; i++)
        {
            // Entry i's thunk address is at JumpTable + 4 × i.
            var thunk = exe.ReaderAt((uint)(JumpTable + 4 * i), 4).ReadUInt32();
            // Enough bytes for an optional mov ecx, imm32 followed by mov esi, imm32.
            var code = exe.Bytes(thunk, 11);
            // The esi load starts at byte 5 after a mov ecx, otherwise at byte 0.
            var operand = code[0] == MovEcx ? MovEcxLength : 0;
            var text = code[operand] == MovEsi
                ? Text(exe, BitConverter.ToUInt32(code.Slice(operand + 1, 4)))
                : "";

            names[i] = text;
        }

        return names;
    }

    private static string Text(ExeImage exe, uint address)
    {
        var bytes = exe.Bytes(address, MostNameLength);
        var nul = bytes.IndexOf((byte)0);
        // Latin-1 maps each byte to one character. With no nul in the 64 bytes, all of them form
        // the name.
        return System.Text.Encoding.Latin1.GetString(nul < 0 ? bytes : bytes[..nul]);
    }
}
