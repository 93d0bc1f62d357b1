namespace QUAVIRA.Core.Text;
/// <summary>One record of a TEXTPAK's head – the number of the message, where
/// its text begins and how long it is (AMMLOAD.CPP TXA).</summary>
public readonly record struct TextPakHead(int Number, int Offset, int Size);
/// <summary>A TEXTPAK message pack (textpak.inc's txrecord).</summary>
public sealed class TextPak
{
	/// <summary>The size of one record of the head (abncomp and ammlinks.wwa's TXA).</summary>
	public const int HeadSize = 12;
	private readonly IReadOnlyList<TextPakHead> heads;
	private readonly byte[] file;
	/// <param name="heads">The head's records, sorted by message number.</param>
	/// <param name="file">The pack's whole file – the texts with it, as .wwt.</param>
	public TextPak(IReadOnlyList<TextPakHead> heads, byte[] file)
	{
		this.heads = heads;
		this.file = file;
	}
	/// <summary>The head's records – every assert needs them (AMMASRT.CPP).</summary>
	public IReadOnlyList<TextPakHead> Heads => heads;
	/// <summary>The position of a message's record, as TEXTPAK's FIDXINDEX finds it –
	/// a binary search of the sorted head for the number. The positions are the
	/// record's index times <see cref="HeadSize"/>; -1 when the number is not
	/// in the head.</summary>
	public int IndexOf(int number)
	{
		// The search relies on heads being sorted by Number, ascending.
		var key = 0;
		var right = heads.Count - 1;
		if (right < 0)
		{
			return -1;
		}
		while (true)
		{
			var mid = (key + right) / 2;
			var found = heads[mid].Number;
			if (found == number)
			{
				// The result is a byte position, not a record index. Record 3 gives 36, and
				// Message divides by HeadSize to get back to 3.
				return mid * HeadSize;
			}
			// This is checked after the compare, so a one-record range is still probed before the
			// search gives up.
			if (key >= right)
			{
				return -1;
			}
			if (found < number)
			{
				key = mid + 1;
			}
			else
			{
				right = mid - 1;
			}
		}
	}
	/// <summary>A message from the pack – FReadString(FTextMessage(<paramref name="number"/>)).</summary>
	/// <exception cref="KeyNotFoundException">When the message is not in the pack
	/// (ammtextpak.inc, no FTPERROR).</exception>
	public string Message(int number)
	{
		var index = IndexOf(number);
		if (index < 0)
		{
			throw new KeyNotFoundException($"TextMsg# {number} NOT FOUND");
		}
		var head = heads[index / HeadSize];
		// Reading stops at Offset + Size, or at the file's end if that comes sooner, even without
		// a NUL. Offset 100 with size 20 reads at most bytes 100 to 119.
		var end = head.Offset + head.Size < file.Length ? head.Offset + head.Size : file.Length;
		return StringTable.CString(file[..end], head.Offset);
	}
}
