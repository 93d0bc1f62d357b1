using System;

namespace QUAVIRA.HostApi;

/// <summary>
/// Mouse state for walk mode.
/// </summary>
[Flags]
public enum PointerButtons : byte
{
    None         = 0x00,
    LeftPressed  = 0x01,
    RightPressed = 0x02,
    /// <summary>
    /// Held bits are separate from pressed bits, so both can be set together.
    /// </summary>
    LeftHeld     = 0x04,
    RightHeld    = 0x08,
    WheelUp      = 0x10,
    WheelDown    = 0x20,
}
