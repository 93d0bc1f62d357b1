namespace QUAVIRA.Runner.Walk;

/// <summary>The walk's panel picture for the saved slot: the 136x111 view captured through the draw seam,
/// carried in the save file's picture chunk.</summary>
public static class SavePicture
{
	/// <summary>
	/// A 136x111 capture is 15096 pixels, or 60384 RGBA bytes.
	/// </summary>
	public const int Width = 136, Height = 111;

	/// <summary>The save file with the captured panel laid in its picture chunk.</summary>
	public static byte[] Laid(byte[] save, ReadOnlySpan<byte> rgba)
	{
		var sf = QUAVIRA.Content.Saves.SaveFile.Parse(save);
		// Only the picture chunk is replaced; every other chunk is written back as parsed.
		sf.Picture = QUAVIRA.Content.Saves.SaveFile.PictureOf(rgba);
		return sf.Bytes();
	}
}
