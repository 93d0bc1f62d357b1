namespace QUAVIRA.Core.Text;
/// <summary>One string in strings.wwd – its number and where it lies in STRINGS.DAT
/// (MAKEWWD.CPP defStr).</summary>
/// <param name="Id">The string's number.</param>
/// <param name="Offset">Its offset in STRINGS.DAT – ffsetbuf.</param>
public readonly record struct StringEntry(int Id, int Offset);
/// <summary>The general text messages (strings.wwd and STRINGS.DAT) that
/// AMCIOWIN.CPP and its housings answer with.</summary>
public sealed class StringTable
{
	/// <summary>strings.wwd numbers the general text messages of combatstr from 3400
	/// onwards – the housings' k-th index is string 3400 + k (UNITS/HOUSING.CPP and
	/// the COMBATSTR array in FIGHT.CPP).</summary>
	public const int CombatBase = 3400;
	/// <summary>The general text messages – their count (NUMOFCOMBAT), ammstart.cpp's
	/// AssertList.</summary>
	public const int CombatCount = 241;
	/// <summary>Combat string 214 – "it", the borrowed shorter name
	/// (FSHORTENINGTABLE, FSUBTHE).</summary>
	public const int ItIndex = 214;
	private readonly IReadOnlyList<StringEntry> entries;
	private readonly byte[] file;
	/// <param name="entries">strings.wwd's (id, offset) pairs, as MAKEWWD.CPP wrote them.</param>
	/// <param name="file">STRINGS.DAT – the texts, each NUL-terminated.</param>
	public StringTable(IReadOnlyList<StringEntry> entries, byte[] file)
	{
		// Address only finds ids when the entries are sorted by Id, ascending.
		this.entries = entries;
		this.file = file;
	}
	/// <summary>The general text messages – how many strings.wwd has.</summary>
	public int Count => entries.Count;
	/// <summary>A string's offset in STRINGS.DAT – the value of the key in the binary
	/// search INDEXWWS makes (AMMLOAD.CPP STXA). Strings are the assets of its
	/// <i>general text messages</i> section.</summary>
	/// <exception cref="KeyNotFoundException">When no string has the id.</exception>
	public int Address(int id)
	{
		var n = entries.Count;
		if (n <= 0)
		{
			throw new KeyNotFoundException("the string table is empty");
		}
		// The first probe is the last entry. After that, each round halves span and probes left +
		// span / 2, so five entries are probed at index 4, then 2.
		var k = n - 1;
		var left = 0;
		var span = k;
		while (true)
		{
			if (k >= n)
			{
				throw new KeyNotFoundException($"string {id} not found");
			}
			var entry = entries[k];
			if (entry.Id == id)
			{
				return entry.Offset;
			}
			if (span == 0)
			{
				throw new KeyNotFoundException($"string {id} not found");
			}
			if (entry.Id < id)
			{
				// A key above the probe moves left past it. A key above the last entry pushes left
				// to n, every later k is then out of range, and the search ends at the k >= n
				// check.
				left = k + 1;
			}
			do
			{
				var size = span / 2;
				k = left + size;
				span = size;
			} while (k >= n && span > 0);
		}
	}
	/// <summary>A string by its number.</summary>
	/// <exception cref="KeyNotFoundException">When no string has the id.</exception>
	public string Text(int id) => CString(file, Address(id));
	/// <summary>The combat string with k – FCMB(k).</summary>
	/// <exception cref="ArgumentOutOfRangeException">When k is outside combatstr.</exception>
	public string Combat(int k)
	{
		// The unsigned cast sends a negative k to the same range error. Combat(175) reads string
		// 3575.
		if ((uint)k >= CombatCount)
		{
			throw new ArgumentOutOfRangeException(nameof(k), k, "combatstr has 241 entries");
		}
		return Text(CombatBase + k);
	}
	/// <summary>The C string (high ASCII – Latin-1) that begins at an offset, the way
	/// ffsetbuf reads STRINGS.DAT and TEXTPACK its TEXTS. The terminator is not
	/// part of the string, and an unterminated string goes to the end.</summary>
	public static string CString(byte[] bytes, int offset)
	{
		// Without a NUL after offset, the string runs to the end of the array. Latin-1 turns each
		// byte into exactly one char.
		var end = Array.IndexOf(bytes, (byte)0, offset);
		if (end < 0)
		{
			end = bytes.Length;
		}
		return System.Text.Encoding.Latin1.GetString(bytes, offset, end - offset);
	}
}
