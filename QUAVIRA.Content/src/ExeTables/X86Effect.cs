/*
 * Categories of effect an x86 instruction can have, from register changes to control flow.
 */
namespace QUAVIRA.Content.ExeTables;

internal enum X86Effect
{
    None,
    Clobbers,
    ClobbersAccumulator,
    PushConstant,
    PushRegister,
    PopRegister,
    LoadConstant,
    CopyRegister,
    StringMove,
    Call,
    Jump,
    Branch,
    Stop
}
