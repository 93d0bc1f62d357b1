/*
 * Held movement buttons as single-bit flags in a 16-bit value, combined with bitwise OR.
 */
using System;

namespace QUAVIRA.HostApi;

/// <summary>
/// Held movement buttons.
/// </summary>
[Flags]
public enum WalkButtons : ushort
{
    None        = 0,
    Forward     = 0x0001,
    Back        = 0x0002,
    StepRight   = 0x0004,
    StepLeft    = 0x0008,
    TurnRight   = 0x0010,
    TurnLeft    = 0x0020,
    LookUp      = 0x0040,
    LookDown    = 0x0080,
    Run         = 0x0100,
    Jump        = 0x0200,
    Use         = 0x0400,
    FightClock  = 0x0800,
    Pass        = 0x1000,
    Disarm      = 0x2000,
    CenterView  = 0x4000,
    /// <summary>
    /// 0x8000 is the ushort's top bit, so all sixteen bits are used and another button needs a
    /// wider type.
    /// </summary>
    CloseWindow = 0x8000,
}
