using System.Collections.Generic;

namespace QUAVIRA.Host.Sdl;

/// <summary>Text for a system message box, whose lines some systems never wrap themselves.</summary>
internal static class BoxText
{
	/// <summary>The text with each line broken between words so that none runs past <paramref name="width"/>
	/// characters; a word longer than that keeps a line of its own. Line breaks already there are kept.</summary>
	public static string Wrapped(string text, int width)
	{
		var lines = new List<string>();
		foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
		{
			var line = "";
			foreach (var word in paragraph.Split(' '))
			{
				if (line.Length > 0 && line.Length + 1 + word.Length > width)
				{
					lines.Add(line);
					line = word;
				}
				else line = line.Length == 0 ? word : line + " " + word;
			}

			lines.Add(line);
		}

		return string.Join("\n", lines);
	}
}
