using System;

namespace QUAVIRA.Core.Scripts;

// Instruction reads over a script's code: single bytes and little-endian words.
public sealed class ScriptCursor
{
    public byte[] Code { get; set; } = Array.Empty<byte>();
    public int Pc { get; set; }

    public int Byte() => Code[Pc++];
    /// <summary>
    /// Low byte first: bytes 0x34, 0x12 give 0x1234. Advances Pc by two.
    /// </summary>
    public short Word() { short w = (short)(Code[Pc] | Code[Pc + 1] << 8); Pc += 2; return w; }
}
