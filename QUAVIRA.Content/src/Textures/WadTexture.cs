namespace QUAVIRA.Content.Textures;

/// <summary>A texture: its name, the bytes left in its name field, a palette index, its size and its mips.</summary>
public sealed record WadTexture(
    string Name,
    ReadOnlyMemory<byte> NameResidue,
    int PaletteIndex,
    int Width,
    int Height,
    IReadOnlyList<ReadOnlyMemory<byte>> Mips)
{
    public string Name { get; init; } = Name;

    /// <summary>The bytes of the name field after the name.</summary>
    public ReadOnlyMemory<byte> NameResidue
    {
        get => field;
        init;
    } = NameResidue;

    public int PaletteIndex { get; init; } = PaletteIndex;

    public int Width { get; init; } = Width;

    public int Height { get; init; } = Height;

    /// <summary>
    /// Mips are stored as given. Their count and sizes are not checked here against Width and
    /// Height.
    /// </summary>
    public IReadOnlyList<ReadOnlyMemory<byte>> Mips
    {
        get => field;
        init;
    } = Mips;
}
