namespace QUAVIRA.Content.Scenes;

/// <summary>64-bit FNV-1a over 32-bit words, each added low byte first.</summary>
public struct Fnv1a64
{
    private const ulong Prime = 1099511628211;

    public Fnv1a64()
    {
    }

    /// <summary>
    /// This is the FNV offset basis. Construct with new, because default skips this initializer and
    /// starts the hash at zero.
    /// </summary>
    public ulong Value { readonly get; private set; } = 14695981039346656037ul;

    /// <summary>A 32-bit word's bytes, low first.</summary>
    public void Add(uint value)
    {
        var h = Value;
        for (int i = 0; i < 32; i += 8)
            h = (h ^ (byte)(value >> i)) * Prime;
        Value = h;
    }

    /// <summary>A 32-bit integer's bytes, low first.</summary>
    public void Add(int value) => Add((uint)value);

    /// <summary>A 4-byte real's bytes, low first.</summary>
    public void Add(float value) => Add(BitConverter.SingleToUInt32Bits(value));
}
