using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>
/// The fixed replacement device: one fully decoded input frame per draw, identical on every
/// run of a seed.
/// </summary>
public static class InputScript
{
    // From quitFrom on, a frame presses Status, Menu and Quit in turn, so a shell under any
    // screen reaches the quit path.
    public static FrameInput For(uint seed, uint frame, uint quitFrom)
    {
        // The seed fills the high 32 bits and the frame the low 32, so each seed-and-frame pair
        // mixes a distinct value.
        ulong draw = Mix(unchecked((ulong)seed << 32 | frame));
        // From quitFrom on, frame % 3 cycles Status, Menu and Quit.
        PrototypeButtons pressed = frame >= quitFrom
            ? (frame % 3) switch { 0 => PrototypeButtons.Status, 1 => PrototypeButtons.Menu, _ => PrototypeButtons.Quit }
            : (draw % 100) switch
            {
                < 5 => PrototypeButtons.Status,
                < 8 => PrototypeButtons.Close,
                < 12 => PrototypeButtons.Menu,
                < 18 => PrototypeButtons.Save,
                < 21 => PrototypeButtons.Load,
                < 27 => PrototypeButtons.Cancel,
                _ => PrototypeButtons.None,
            };
        return new FrameInput(
            frame,
            20 + (uint)((draw >> 8) % 40),
            (ushort)pressed,
            (short)((draw >> 16) % 640),
            (short)((draw >> 32) % 480),
            -1);
    }

    /// <summary>
    /// This is the SplitMix64 finalizer.
    /// </summary>
    static ulong Mix(ulong z)
    {
        z += 0x9E37_79B9_7F4A_7C15;
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EB;
        return z ^ (z >> 31);
    }
}
