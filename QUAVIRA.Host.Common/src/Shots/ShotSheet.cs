/*
 * Builds one RGB picture: a header band of column titles, then for each row a caption band and
 * that row's pictures side by side on a dark background. Compose sizes the sheet from the widest
 * row and the summed row heights, then Text and Paste write directly into its Rgb array at three
 * bytes per pixel. Titles are spaced by the first picture's width, so rows should share that
 * width.
 */
using Fonts = QUAVIRA.Fonts;
namespace QUAVIRA.Host.Common.Shots;
/// <summary>
/// Lines the triptychs up, one per run, labelled with the columns above them, so that judging the
/// gallery is a matter of opening one picture instead of four folders at once.
/// </summary>
internal static class ShotSheet {
	/// <summary>Accent-free ASCII the font can draw.</summary>
	public static IReadOnlyList<string> Columns { get; } = [
		"the original",
		"ours",
		"ours - original (x4)",
		"ours - baseline (x4)",
	];

	private const int Gap = 4;
	private const int Scale = 2;
	private const int Line = 20;

	public static ShotPicture Compose(IReadOnlyList<Row> rows) {
		// Every row needs at least one picture, or the Max calls throw. For example, two 100-wide
		// pictures give 104 + 104 - 4 = 204.
		int width = Math.Max(1, rows.Max(r => r.Pictures.Sum(p => p.Width + Gap) - Gap));
		// Each row takes a caption line, its tallest picture and a gap, below one header line.
		int height = Line + rows.Sum(r => Line + r.Pictures.Max(p => p.Height) + Gap);
		ShotPicture sheet = ShotPicture.Filled(width, height, 24, 24, 24);

		int cell = rows[0].Pictures[0].Width + Gap;
		for (int column = 0; column < Columns.Count; column++)
			Text(sheet, Columns[column], column * cell + Gap / 2, 3, (255, 255, 120));

		int y = Line;
		foreach (Row row in rows) {
			Text(sheet, row.Text, Gap / 2, y + 3, (255, 255, 255));
			y += Line;
			int x = 0;
			foreach (ShotPicture picture in row.Pictures) {
				Paste(sheet, picture, x, y);
				x += picture.Width + Gap;
			}
			y += row.Pictures.Max(p => p.Height) + Gap;
		}
		return sheet;
	}

	private static void Paste(ShotPicture sheet, ShotPicture picture, int x, int y) {
		for (int row = 0; row < picture.Height; row++)
			Array.Copy(picture.Rgb, row * picture.Width * 3, sheet.Rgb, ((y + row) * sheet.Width + x) * 3, picture.Width * 3);
	}

	private static void Text(ShotPicture sheet, string text, int x, int y, (byte R, byte G, byte B) colour) {
		for (int character = 0; character < text.Length; character++) {
			ReadOnlySpan<byte> glyph = Fonts.PixelFont.Glyph(text[character]);
			for (int dx = 0; dx < 5; dx++) {
				for (int dy = 0; dy < 7; dy++) {
					// Each glyph byte is one column, and bit dy is its row.
					if ((glyph[dx] & (1 << dy)) == 0)
						continue;
					for (int draw = 0; draw < Scale * Scale; draw++) {
						// A character spans five columns plus one blank column, doubled by Scale.
						// Draw walks the 2x2 block, so character 1, dx 0 starts 12 pixels right of
						// x.
						int px = x + (character * (5 + 1) + dx) * Scale + draw % Scale;
						int py = y + dy * Scale + draw / Scale;
						// Only the right and bottom edges are clipped.
						if (px >= sheet.Width || py >= sheet.Height)
							continue;
						int at = (py * sheet.Width + px) * 3;
						sheet.Rgb[at] = colour.R;
						sheet.Rgb[at + 1] = colour.G;
						sheet.Rgb[at + 2] = colour.B;
					}
				}
			}
		}
	}

	public sealed record Row(string Text, IReadOnlyList<ShotPicture> Pictures);
}
