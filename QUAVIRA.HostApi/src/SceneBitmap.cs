using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace QUAVIRA.HostApi;

/// <summary>Which of the two arrays a bitmap came from.</summary>
public enum SceneBitmapShades
{
    Smoke = 0,
    Blood = 1,
}

/// <summary>
/// One 32x32 bitmap.
/// </summary>
public struct SceneBitmap
{
    /// <summary>
    /// Side squared sizes the buffer: 32 * 32 = 1024 bytes.
    /// </summary>
    public const int Side = 32;

    public SceneBitmapShades Shades;
    public PixelBuffer Pixels;

    /// <summary>
    /// Storage for the 1024 pixel values, one byte per pixel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = Side * Side)]
    [UnsafeValueType]
    public struct PixelBuffer
    {
        /// <summary>
        /// Only the first byte is named; the other 1023 are reached through its address.
        /// </summary>
        public byte FixedElementField;
    }
}
