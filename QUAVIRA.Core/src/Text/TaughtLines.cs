using QUAVIRA.Core.Items;
namespace QUAVIRA.Core.Text;
/// <summary>The status lines a book or a nugget teaches with (PICKUNIT.CPP FSETREAD
/// and FTEACH) – the one line that names what has been learned with it: an
/// ability, a skill, a trait or a spell.</summary>
public sealed class TaughtLines
{
	/// <summary>TextMsg# 1100 … 1102 abncomp – the ability names.</summary>
	private const int AbilityNames = 1100;
	/// <summary>TextMsg# 1800 … 1802 skpcomp – the skill names.</summary>
	private const int SkillNames = 1800;
	/// <summary>TextMsg# 2400 … 2402 raccomp – the trait names (traits 0 to 2).</summary>
	private const int TraitNames = 2400;
	/// <summary>TextMsg# 2791 rereadlearn – already learned, read again.</summary>
	private const int TaughtAgain = 2791;
	/// <summary>TextMsg# 2792 clearlearn – a new lot or trait learned.</summary>
	private const int TaughtNew = 2792;
	/// <summary>TextMsg# 2719 redclearlearn – "a new X spell learned
	/// and X applied".</summary>
	private const int TaughtSpell = 2719;
	/// <summary>TextMsg# 2000 … 2017 choooselistcomp – the spell types.</summary>
	private const int SpellTypes = 2000;
	/// <summary>The kind a book teaches – what <c>readdata</c> holds
	/// (PICKUNIT.CPP FBookLearn).</summary>
	private const int TeachesAbility = 1;
	private const int TeachesSkill = 2;
	/// <summary>
	/// Any What other than these three is taken as a spell.
	/// </summary>
	private const int GivesTrait = 3;
	private readonly StringTable _strings;
	private readonly Func<int, string> _spellName;
	/// <param name="strings">The strings.wwd table – TextMsg#.</param>
	/// <param name="spellName">A spell's name by its row – FSPELLNAME (9, 3).</param>
	public TaughtLines(StringTable strings, Func<int, string> spellName)
	{
		_strings = strings;
		_spellName = spellName;
	}
	/// <summary>FSETREAD(<c>how</c>)/(2, <c>how</c>) – what the teaching adds and
	/// whether it was learned before, as the (title, text) pair the status box
	/// writes: a star around the name, then "I have already learned this" or
	/// "This is a new X which I have learnt".</summary>
	public (string Title, string Text) Of(Teaching how)
	{
		// Both lines are read before the kind is known, so a table missing 2791 or 2792 throws
		// even for a kind that uses only one of them.
		var again = _strings.Text(TaughtAgain);
		var clear = _strings.Text(TaughtNew);
		// An ability always reads the "learned before" line and a trait always the "new" line;
		// only a skill asks Practised. A spell's text is string 2719 filled with the type name at
		// 2000 + School, then a space and the "new" line.
		return how.What switch
		{
			// The ability's name is written as it stands; the skill's and the
			// trait's are title-cased.
			TeachesAbility => (Starred(_strings.Text(AbilityNames + how.Number)), again),
			TeachesSkill => (Starred(TitleCase(_strings.Text(SkillNames + how.Number))),
				how.Practised ? again : clear),
			GivesTrait => (Starred(TitleCase(_strings.Text(TraitNames + how.Number))), clear),
			// FSPELLNAME (xdir, 3) and FTSPELLNIDLINE (xdir, nextid): the book's
			// own part, then "This is a new X spell which I have learnt"
			_ => (
				Starred(_spellName(how.Row)),
				CFormat.Sprintf("%s %s", [CFormat.Sprintf(_strings.Text(TaughtSpell), [_strings.Text(SpellTypes + how.School)]), clear])),
		};
	}
	/// <summary>The name between stars.</summary>
	private static string Starred(string name) => $"{CFormat.Sprintf("*%s*", [name])}";
	/// <summary>HideProper (SLOPPYLORD.CPP) – capitalises every proper word:
	/// the lower case letter that follows a word boundary (anything but a
	/// letter or ') is made upper case, every other letter is made lower.</summary>
	public static string TitleCase(string name)
	{
		var chars = name.ToCharArray();
		var word = true;
		for (var i = 0; i < chars.Length; i++)
		{
			var c = chars[i];
			// Only ASCII letters count, so an accented Latin-1 letter ends a word the way a space
			// does.
			var letter = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
			// The char after a boundary is only raised, never lowered, and an apostrophe does not
			// end a word: "fire BALL" gives "Fire Ball", and "o'neil" gives "O'neil".
			if (word)
			{
				word = false;
				if (c is >= 'a' and <= 'z')
				{
					// Subtracting 32 maps ASCII a to z onto A to Z.
					chars[i] = (char)(c - 32);
				}
			}
			else if (letter)
			{
				chars[i] = char.ToLowerInvariant(c);
			}
			else if (c is not '\'')
			{
				word = true;
			}
		}
		return new string(chars);
	}
}
