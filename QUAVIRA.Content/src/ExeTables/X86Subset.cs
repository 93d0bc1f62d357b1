namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// Decodes a closed subset of 32-bit x86.
/// </summary>
/// <remarks>
/// <para>
/// It is not a general disassembler — an opcode outside the subset is an error
/// rather than a guess, so a table misread as code fails where it is read.
/// </para>
/// <para>The encodings it understands, by opcode:</para>
/// <list type="bullet">
/// <item><c>50–57</c> push and <c>58–5F</c> pop registers, <c>6A</c>/<c>68</c> push
///   constants, <c>40–4F</c> inc and dec.</item>
/// <item><c>B8+r imm</c> constant loads; <c>B0+r imm8</c>, <c>C6</c>, <c>C7</c> and
///   <c>A0–A3</c> as writes to a register or memory.</item>
/// <item><c>8B/89</c> register copies, <c>31/33</c> with equal operands as a zero load,
///   and the arithmetic, <c>88</c>, <c>8A</c> and <c>8D</c> forms as writes.</item>
/// <item><c>38–3B</c>, <c>84</c>, <c>85</c> compares and tests; <c>80/81/83</c> group 1,
///   <c>F6/F7</c> group 3 and <c>FF</c> group 5.</item>
/// <item><c>7x rel8</c>, <c>0F 8x rel32</c>, <c>EB</c>, <c>E8/E9</c> and <c>C3</c>:
///   branches, jumps, calls and returns.</item>
/// <item><c>A4/A5</c> string moves, <c>0F AF/B6/B7/BE/BF</c>, <c>90</c>, <c>99</c> and <c>C9</c>.</item>
/// </list>
/// <para>
/// The prefixes <c>66</c>, <c>2E</c> and <c>F3</c> are skipped; <c>66</c> narrows the
/// operand size to 16 bits.
/// </para>
/// </remarks>
internal static class X86Subset
{
    /// <summary>The prefix that switches the operand size to 16 bits.</summary>
    private const byte OperandSizePrefix = 0x66;

    /// <summary>The code segment override prefix.</summary>
    private const byte CodeSegmentPrefix = 0x2E;

    /// <summary>The <c>rep</c> prefix.</summary>
    private const byte RepeatPrefix = 0xF3;

    /// <summary>Decodes one instruction starting at <paramref name="address"/>.</summary>
    /// <exception cref="ContentFormatException">The instruction is outside the subset.</exception>
    public static X86Instruction Decode(ReadOnlySpan<byte> code, uint address)
    {
        // Prefixes: 66 makes the operand size 16 bits; 2E is a segment
        // override and F3 a rep, neither of which changes what is written.
        int At = 0;
        // Starts true and is cleared by any 66 prefix; the other two prefixes leave it unchanged.
        // For example, 66 F3 A5 decodes as a movsw.
        bool Dword = true;
        while (code[At] is OperandSizePrefix or CodeSegmentPrefix or RepeatPrefix) Dword &= code[At++] != OperandSizePrefix;

        int Op = code[At++];
        // Size of a full-width immediate: 4 bytes, or 2 under a 66 prefix. Rel32 branch offsets,
        // moffs addresses and imm8 operands ignore this.
        int Immediate = Dword ? 4 : 2;

        switch (Op)
        {
            // push r
            case >= 0x50 and <= 0x57:
                return new X86Instruction(At, X86Effect.PushRegister, Register: Op - 0x50);

            // pop r
            case >= 0x58 and <= 0x5F:
                return new X86Instruction(At, X86Effect.PopRegister, Register: Op - 0x58);

            // inc r, dec r
            case >= 0x40 and <= 0x4F:
                // 40–47 are inc and 48–4F are dec. Both keep the register in the low three bits,
                // so 4B (dec ebx) gives register 3.
                return new X86Instruction(At, X86Effect.Clobbers, Op & 7);

            // push imm8
            case 0x6A:
                // The imm8 is sign-extended, so 6A FF pushes -1 rather than 255.
                return new X86Instruction(At + 1, X86Effect.PushConstant, Value: (sbyte)code[At]);

            // push imm
            case 0x68:
                return new X86Instruction(At + Immediate, X86Effect.PushConstant, Value: ReadImmediate(code[At..], Immediate));

            // mov r8, imm8
            case >= 0xB0 and <= 0xB7:
                // B4–B7 are ah, ch, dh and bh, the high bytes of registers 0–3. The & 3 folds them
                // onto those registers. This is a clobber, not a constant load, because only one
                // byte of the register changes.
                return new X86Instruction(At + 1, X86Effect.Clobbers, Register: (Op - 0xB0) & 3);

            // mov r, imm
            case >= 0xB8 and <= 0xBF:
                return new X86Instruction(At + Immediate, X86Effect.LoadConstant, Register: Op - 0xB8, Value: ReadImmediate(code[At..], Immediate));

            // movsb, movsw/movsd
            case 0xA4 or 0xA5:
                // A rep prefix was skipped above, so this reports only the size of one element.
                // For example, F3 A5 gives 4 and F3 66 A5 gives 2.
                return new X86Instruction(At, X86Effect.StringMove, Value: Op == 0xA4 ? 1 : Dword ? 4 : 2);

            // j<cc> rel8
            case >= 0x70 and <= 0x7F:
                // Targets are relative to the end of the instruction. The uint addition wraps, so
                // a negative offset subtracts. For example, EB FE at 0x1000 gives 0x1000 + 2 - 2 =
                // 0x1000.
                return new X86Instruction(At + 1, X86Effect.Branch, Target: address + (uint)(At + 1) + (uint)(sbyte)code[At]);

            // jmp rel32
            case 0xE9:
                return new X86Instruction(At + 4, X86Effect.Jump, Target: Relative(code[At..], address, At + 4));

            // call rel32
            case 0xE8:
                return new X86Instruction(At + 4, X86Effect.Call, Target: Relative(code[At..], address, At + 4));

            // jmp rel8
            case 0xEB:
                return new X86Instruction(At + 1, X86Effect.Jump, Target: address + (uint)(At + 1) + (uint)(sbyte)code[At]);

            // ret
            case 0xC3:
                return new X86Instruction(At, X86Effect.Stop);

            // mov al/ax, moffs and its inverse
            case >= 0xA0 and <= 0xA3:
                // The moffs address is always 4 bytes. A0/A1 load al/eax, which is register 0, the
                // default. A2/A3 only store to memory.
                return new X86Instruction(At + 4, Op is 0xA0 or 0xA1 ? X86Effect.Clobbers : X86Effect.None);

            // nop, leave
            case 0x90 or 0xC9:
                return new X86Instruction(At, X86Effect.None);

            // cdq
            case 0x99:
                // cdq fills edx with the sign of eax.
                return new X86Instruction(At, X86Effect.ClobbersAccumulator);

            case 0x0F:
                // At already points past the 0F byte, at the second opcode byte.
                return DecodeTwoByte(code, At, address);
        }

        // Every remaining opcode in the subset has a ModRM byte; anything else throws there.
        return DecodeWithModRm(code, At, Op, Immediate, address);
    }

    private static X86Instruction DecodeTwoByte(ReadOnlySpan<byte> code, int at, uint address)
    {
        int Op = code[at++];
        // For imul and movzx/movsx, the ModRM reg field is the destination that gets written.
        return Op switch
        {
            // j<cc> rel32
            >= 0x80 and <= 0x8F => new X86Instruction(at + 4, X86Effect.Branch, Target: Relative(code[at..], address, at + 4)),

            // imul r, r/m; movzx r, r/m16
            0xAF or 0xB6 or 0xB7 or 0xBE or 0xBF =>
                new X86Instruction(at + ModRmLength(code, at), X86Effect.Clobbers, (code[at] >> 3) & 7),

            _ => throw Unsupported(address, 0x0F00 | Op)
        };
    }

    private static X86Instruction DecodeWithModRm(ReadOnlySpan<byte> code, int at, int op, int immediate, uint address)
    {
        // The ModRM byte splits into mode (2 bits), reg (3 bits) and rm (3 bits). For example, C8
        // is 11 001 000: mode 3 (register operand), reg 1, rm 0.
        int ModRm = code[at];
        int Mode = ModRm >> 6;
        int Register = (ModRm >> 3) & 7;
        int Rm = ModRm & 7;
        // This covers the prefixes, opcode, ModRM, SIB and displacement. Any immediate is added by
        // the case that has one.
        int Length = at + ModRmLength(code, at);

        // Byte-sized operations write the low byte of one of the first four registers.
        bool ByteOp = op is 0x00 or 0x02 or 0x08 or 0x0A or 0x20 or 0x22 or 0x28 or
            0x2A or 0x30 or 0x32 or 0x38 or 0x3A or 0x80 or 0x84 or 0x88 or 0x8A or 0xC6 or 0xF6;

        // Every instruction whose single register destination is /r.
        X86Instruction Writes(int register) => new(Length, X86Effect.Clobbers,
            Register: ByteOp ? register & 3 : register);

        switch (op)
        {
            // mov r/m, r
            case 0x89:
                // A store to memory changes no tracked register; only the register-to-register
                // form is a copy.
                return Mode != 3
                    ? new X86Instruction(Length, X86Effect.None)
                    : new X86Instruction(Length, X86Effect.CopyRegister, Register: Rm, Source: Register);

            // mov r, r/m
            case 0x8B:
                // A load from memory leaves reg holding an unknown value.
                return Mode != 3
                    ? Writes(Register)
                    : new X86Instruction(Length, X86Effect.CopyRegister, Register: Register, Source: Rm);

            // xor r/m, r; a register xored with itself is a zero load
            case 0x31:
                // The zero comes from the Value default of 0.
                if (Mode == 3 && Register == Rm) return new X86Instruction(Length, X86Effect.LoadConstant, Register: Register);
                return Mode == 3 ? Writes(Rm) : new X86Instruction(Length, X86Effect.None);

            // xor r, r/m; a register xored with itself is a zero load
            case 0x33:
                if (Mode == 3 && Register == Rm) return new X86Instruction(Length, X86Effect.LoadConstant, Register: Register);
                return Writes(Register);

            // arithmetic into r, mov r8, r/m8 and lea
            case 0x02 or 0x03 or 0x0A or 0x0B or 0x22 or 0x23 or 0x2A or 0x2B or 0x32 or 0x8A or 0x8D:
                return Writes(Register);

            // arithmetic into r/m and mov r/m8, r8
            case 0x00 or 0x01 or 0x08 or 0x09 or 0x20 or 0x21 or 0x28 or 0x29 or 0x30 or 0x88:
                return Mode == 3 ? Writes(Rm) : new X86Instruction(Length, X86Effect.None);

            // cmp and test
            case 0x38 or 0x39 or 0x3A or 0x3B or 0x84 or 0x85:
                // These only set flags.
                return new X86Instruction(Length, X86Effect.None);

            // mov r/m, imm
            case 0xC7: return new X86Instruction(Length + immediate, Mode == 3 ? X86Effect.Clobbers : X86Effect.None, Register: Rm);
            // The & 3 maps ah–bh onto registers 0–3.
            case 0xC6: return new X86Instruction(Length + 1, Mode == 3 ? X86Effect.Clobbers : X86Effect.None, Register: Rm & 3);

            // group 1: arithmetic with an immediate; /7 is cmp
            case 0x80 or 0x83: return new X86Instruction(Length + 1, Mode == 3 && Register != 7 ? X86Effect.Clobbers : X86Effect.None, Register: ByteOp ? Rm & 3 : Rm);
            // Only 81 has a full-width immediate; 80 and 83 take an imm8.
            case 0x81: return new X86Instruction(Length + immediate, Mode == 3 && Register != 7 ? X86Effect.Clobbers : X86Effect.None, Register: Rm);

            // group 3: only test with a byte operand
            case 0xF6:
                // The other F6 forms (not, neg, mul, div on bytes) are outside the subset.
                if (Register != 0) throw Unsupported(address, op);
                return new X86Instruction(Length + 1, X86Effect.None);

            // group 3: test and the unary operations
            case 0xF7:
                // /0 test carries an immediate. /4–/7 (mul, imul, div, idiv) write edx:eax. /2 and
                // /3 (not, neg) write rm when it is a register.
                return Register switch
                {
                    0 => new X86Instruction(Length + immediate, X86Effect.None),
                    >= 4 => new X86Instruction(Length, X86Effect.ClobbersAccumulator),
                    _ when Mode == 3 => new X86Instruction(Length, X86Effect.Clobbers, Register: Rm),
                    _ => new X86Instruction(Length, X86Effect.None)
                };

            // group 5: call, jmp and push through r/m
            case 0xFF:
                // /4 jumps to an unknown target, so it ends the decode. /2 is a call whose result
                // lands in eax. /6 reports register index 8, past the general registers 0–7.
                return Register switch
                {
                    4 => new X86Instruction(Length, X86Effect.Stop),
                    2 => new X86Instruction(Length, X86Effect.Clobbers, Register: 0),
                    6 => new X86Instruction(Length, X86Effect.PushRegister, Register: 8),
                    _ when Mode == 3 => new X86Instruction(Length, X86Effect.Clobbers, Register: Rm),
                    _ => new X86Instruction(Length, X86Effect.None)
                };

            default:
                throw Unsupported(address, op);
        }
    }

    /// <summary>
    /// The encoded length of the ModRM byte at <paramref name="at"/> and its
    /// optional SIB and displacement.
    /// </summary>
    private static int ModRmLength(ReadOnlySpan<byte> code, int at)
    {
        int ModRm = code[at];
        int Mode = ModRm >> 6;
        int Rm = ModRm & 7;

        int Length = 1;

        // With mode 3, rm names a register and there is no SIB byte. Otherwise rm 4 means a SIB
        // byte follows.
        if (Mode != 3 && Rm == 4)
        {
            // A SIB byte follows; with no base it carries a 32-bit displacement.
            int SIB = code[at + 1];
            Length++;
            if (Mode == 0 && (SIB & 7) == 5) Length += 4;
        }

        // Mode 0 with rm 5 is an absolute address with no base register. For example, 8B 0D
        // followed by 4 bytes gives 5: one ModRM byte plus disp32. 8B 44 24 08 gives 3: ModRM, SIB
        // and disp8.
        if (Mode == 0 && Rm == 5) Length += 4;    // [disp32]
        else if (Mode == 1) Length += 1;           // [reg+disp8]
        else if (Mode == 2) Length += 4;           // [reg+disp32]

        return Length;
    }

    /// <summary>
    /// The cast through short sign-extends a 16-bit immediate, so FF FF reads as -1.
    /// </summary>
    private static int ReadImmediate(ReadOnlySpan<byte> code, int size) => size == 4
        ? BitConverter.ToInt32(code)
        : (short)BitConverter.ToUInt16(code);

    /// <summary>
    /// code must start at the 4-byte offset. The target is measured from the end of the
    /// instruction, and the uint addition wraps to handle negative offsets.
    /// </summary>
    private static uint Relative(ReadOnlySpan<byte> code, uint address, int instructionLength)
        => address + (uint)instructionLength + (uint)BitConverter.ToInt32(code);

    private static ContentFormatException Unsupported(uint address, int op)
        => new($"deep6.exe: instruction 0x{op:X} at 0x{address:X} is outside the " +
               $"subset the placement reader understands");
}
