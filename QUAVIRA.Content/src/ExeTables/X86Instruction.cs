namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// One decoded instruction from the x86 subset.
/// </summary>
/// <param name="Length">The instruction's length in bytes.</param>
/// <param name="Effect">What the instruction does to the tracked registers and the stack.</param>
/// <param name="Register">
/// For <paramref name="Effect"/> being <see cref="X86Effect.Clobbers"/> and
/// <see cref="X86Effect.LoadConstant"/>: the register index. For
/// <see cref="X86Effect.CopyRegister"/>: the destination. For
/// <see cref="X86Effect.PushRegister"/> and <see cref="X86Effect.PopRegister"/>: the
/// pushed and popped register.
/// </param>
/// <param name="Source">For <paramref name="Effect"/> being <see cref="X86Effect.CopyRegister"/>: the source register.</param>
/// <param name="Value">
/// For <paramref name="Effect"/> being <see cref="X86Effect.LoadConstant"/> and <see cref="X86Effect.PushConstant"/>: the constant.
/// For <see cref="X86Effect.StringMove"/>: the size of one moved element in bytes.
/// </param>
/// <param name="Target">For <paramref name="Effect"/> being <see cref="X86Effect.Call"/>, <see cref="X86Effect.Jump"/> and <see cref="X86Effect.Branch"/>: the branch target's address.</param>
internal readonly record struct X86Instruction(
    int Length,
    X86Effect Effect,
    int Register = 0,
    int Source = 0,
    int Value = 0,
    uint Target = 0);
