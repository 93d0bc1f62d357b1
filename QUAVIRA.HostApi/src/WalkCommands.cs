using System;

namespace QUAVIRA.HostApi;

/// <summary>Walk-mode commands.</summary>
[Flags]
public enum WalkCommands : byte
{
    None             = 0x00,
    /// <summary>
    /// Bits 0x20 through 0x80 are still free in this byte.
    /// </summary>
    Pause            = 0x01,
    DialogWindow     = 0x02,
    YAxisHeld        = 0x04,
    ViewDistanceIn   = 0x08,
    ViewDistanceOut  = 0x10,
}

/// <summary>
/// Which stored hot key to inject, 1..7.
/// </summary>
public enum WalkHotKey : byte
{
    /// <summary>
    /// Not flags; Fight is 1 and Map is 7.
    /// </summary>
    None = 0,
    Fight,
    Spell,
    Thief,
    Use,
    Talk,
    Carry,
    Map,
}
