namespace QUAVIRA.Content.Textures;

/// <summary>
/// A `.twd` texture wad: the textures one level uses, their palettes, and their mip levels
/// beside the level-0 image when the wad carries a mip chain.
/// </summary>
/// <param name="HasMipChain">Each texture carries all four mip levels, highest detail first.</param>
/// <param name="Palettes">The wad's pool of shade tables; textures index into it.</param>
/// <param name="Textures">The textures, in stored order.</param>
public sealed record TextureWad(bool HasMipChain, IReadOnlyList<ShadeTable> Palettes, IReadOnlyList<WadTexture> Textures);

/// <summary>
/// Reads the `.twd` wad layout in both forms: a header marker (`-666`) in front of the palette
/// count means each texture carries four mip levels; otherwise the file starts with the bare
/// counts and holds a single image per texture. A malformed wad throws.
/// </summary>
public static class TextureWadReader
{
   private const int MipChainMarker = -666;
   private const int MipLevels = 4;
   private const int NameBytes = 64;
   private const int MaxPalettes = 512;
   private const int MaxTextures = 1024;

   public static TextureWad Parse(ReadOnlyMemory<byte> file)
   {
      var reader = new ByteReader(file, "TWD");
      var first = reader.ReadInt32();
      // A real palette count is never negative, as the check below rejects it, so -666 in the
      // first slot can only be the mip-chain marker.
      var hasMipChain = first == MipChainMarker;
      var paletteCount = hasMipChain ? reader.ReadInt32() : first;
      var textureCount = reader.ReadInt32();

      // Counts are checked before any array is sized from them, so a corrupt header fails here
      // rather than allocating a huge array.
      if (paletteCount < 0 || paletteCount > MaxPalettes || textureCount < 0 || textureCount > MaxTextures)
         throw reader.Fail($"implausible counts: {paletteCount} palettes, {textureCount} textures");

      var palettes = new ShadeTable[paletteCount];
      for (var i = 0; i < palettes.Length; i++) palettes[i] = ShadeTable.Read(reader);

      var levels = hasMipChain ? MipLevels : 1;
      var textures = new WadTexture[textureCount];
      for (var i = 0; i < textures.Length; i++) textures[i] = ReadTexture(reader, levels, paletteCount);

      // The whole file must be consumed, and trailing bytes mean the layout was misread.
      if (reader.Remaining != 0)
         throw reader.Fail($"{reader.Remaining} unexpected bytes after the last texture");
      return new TextureWad(hasMipChain, palettes, textures);
   }

   /// <summary>
   /// A NUL-padded 64-byte name, then the shade-table index as int16 and the width and height of
   /// level 0 as int32 each, then the image of every level.
   /// </summary>
   private static WadTexture ReadTexture(ByteReader reader, int levels, int paletteCount)
   {
      var nameBytes = reader.ReadBytes(NameBytes);
      // The name ends at the first NUL, and with no NUL all 64 bytes are name and the source stays
      // empty. Bytes after the NUL are kept as source, so a NUL at 10 leaves 53.
      var length = Array.IndexOf(nameBytes, (byte)0);
      var name = System.Text.Encoding.ASCII.GetString(nameBytes, 0, length < 0 ? NameBytes : length);
      var source = length < 0 ? default : nameBytes.AsMemory(length + 1);
      var paletteIndex = reader.ReadInt16();
      var width = reader.ReadInt32();
      var height = reader.ReadInt32();
      if (paletteIndex < 0 || paletteIndex >= paletteCount || width <= 0 || height <= 0 || width > 4096 || height > 4096)
         throw reader.Fail($"texture '{name}': palette {paletteIndex} of {paletteCount}, size {width}x{height}");

      var chunky = new ReadOnlyMemory<byte>[levels];
      for (var level = 0; level < levels; level++)
         chunky[level] = reader.ReadBytes((width >> level) * (height >> level));
      return new WadTexture(name, source, paletteIndex, width, height, chunky);
   }
}
