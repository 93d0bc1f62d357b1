using System;
using System.Text;

namespace QUAVIRA.Host.Sdl;

/// <summary>Reads a native NUL-terminated UTF-8 string; a null pointer gives null.</summary>
internal static class NativeText
{
    public static unsafe string? Utf8(byte* text)
    {
        if (text == null) return null;
        // Counts bytes up to the terminating NUL, which is left out.
        int n = 0;
        while (text[n] != 0) n++;
        return Encoding.UTF8.GetString(new ReadOnlySpan<byte>(text, n));
    }
}
