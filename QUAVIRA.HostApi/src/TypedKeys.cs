/*
 * Packs up to sixteen characters into two 64-bit words, one byte per key, so the typed input is a
 * fixed-size value with no array.
 */
using System.Linq;

namespace QUAVIRA.HostApi;

public readonly struct TypedKeys
{
    public const int Most = 16;

    private const int PerWord = 8;
    private const int BitsPerKey = 8;

    private readonly ulong _first;
    private readonly ulong _second;

    private TypedKeys(ulong first, ulong second, int count)
    {
        _first = first;
        _second = second;
        Count = count;
    }

    public int Count { get; }

    /// <summary>
    /// Key i sits in byte i%8 of the first word when i is below 8, else of the second; index 10
    /// shifts the second word right by 16. Indexes from Count to 15 read 0.
    /// </summary>
    public byte this[int index] => (byte)((index < PerWord ? _first : _second) >> (index % PerWord * BitsPerKey));

    /// <summary>The first sixteen characters of the text, one byte each.</summary>
    public static TypedKeys Of(string text)
    {
        ulong first = 0;
        ulong second = 0;
        int count = 0;
        // Null text counts as empty and gives Count 0.
        foreach (char c in (text ?? "").Take(Most))
        {
            // Only the low byte of each char is kept, so characters above 255 lose their high
            // bits.
            ulong bits = (ulong)((byte)c) << (count % PerWord * BitsPerKey);

            if (count < PerWord)
                first |= bits;
            else
                second |= bits;

            count++;
        }

        return new TypedKeys(first, second, count);
    }

    public byte[] ToArray()
    {
        byte[] result = new byte[Count];

        for (int i = 0; i < Count; i++)
            result[i] = this[i];

        return result;
    }
}
