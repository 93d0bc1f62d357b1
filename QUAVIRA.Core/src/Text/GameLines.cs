using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
namespace QUAVIRA.Core.Text;
/// <summary>The status lines answered with by the items, game events and
/// ammhelp.cpp entry points.</summary>
public sealed class GameLines
{
	/// <summary>String 8 – the poison kinds (poltyp).</summary>
	private const int Poisons = 7;
	/// <summary>TextMsg# 5000+ – the spoken lines.</summary>
	private const int SpokeBase = 5000;
	/// <summary>TextMsg# 1100 … 1102 abncomp, 1800 … 1802 skpcomp, 2400 … 2402 raccomp.</summary>
	private const int AbilityNames = 1100;
	/// <summary>
	/// Name numbers are a base plus the index the caller passes, so trait 1 reads text 2401.
	/// </summary>
	private const int TraitNames = 2400;
	/// <summary>String 50 vitaline, 51 poisonline.</summary>
	private const int PoolVitalizes = 50;
	/// <summary>
	/// These are read through Spoke, so this one reads text 5051 and PoolVitalizes text 5050. The
	/// fire, lava, fatigue and protection lines likewise sit at 5000 plus their number.
	/// </summary>
	private const int PoolPoisons = 51;
	/// <summary>String 52 – the fire burns line.</summary>
	private const int FireBurns = 52;
	/// <summary>String 53 – "Your flame vitalizes X!" (dofireheal).</summary>
	private const int FireHeals = 53;
	/// <summary>String 54 lavaburnline – the lava burns line.</summary>
	private const int LavaBurns = 54;
	/// <summary>String 55 eventdamageline – the fatigue line.</summary>
	private const int EventDamage = 55;
	/// <summary>String 87 fpmessage – Essense of Fire protects.</summary>
	private const int FireProtected = 87;
	/// <summary>String 179 blcomp, gainhitcomp – blessings.</summary>
	private const int GainsHitPoints = 179;
	/// <summary>String 180 lscomp, lossehitcomp.</summary>
	private const int LosesHitPoints = 180;
	/// <summary>String 181 gacomp, gainabilitycomp – "gains the ability X!".</summary>
	private const int GainsAbility = 181;
	/// <summary>String 183 gtcomp, gaintraitcomp – "gains the trait".</summary>
	private const int GainsTrait = 183;
	/// <summary>Strings 177/178 – the script's lethal lines.</summary>
	private const int GainsHitPointsByScript = 177;
	/// <summary>
	/// Combat numbers are read as text 3400 + k, so 178 is text 3578. The numbers 179, 180, 181 and
	/// 183 are each given to two constants, so each pair reads the same string.
	/// </summary>
	private const int LosesHitPointsByScript = 178;
	/// <summary>String 179 glmscomp, gainmosthitcomp – most hitpoints.</summary>
	private const int GainsMostHitPoints = 179;
	/// <summary>String 180 llmscomp, lossemosthitcomp.</summary>
	private const int LosesMostHitPoints = 180;
	/// <summary>String 181 abrcomp, abilityraisecomp – "becomes more able X!".</summary>
	private const int AbilityRaised = 181;
	/// <summary>String 182 ablcomp, abilitylowercomp – "becomes less able X!".</summary>
	private const int AbilityLowered = 182;
	/// <summary>String 183 gtcomp, gaintraitcomp.</summary>
	private const int TraitGiven = 183;
	/// <summary>String 184 ltcomp, losetraitcomp – "loses the trait".</summary>
	private const int TraitTaken = 184;
	/// <summary>String 185 gspcomp, gainspellcomp – "learns" a spell.</summary>
	private const int SpellGiven = 185;
	/// <summary>String 186 lspcomp, losespellcomp – "forgets" some spells.</summary>
	private const int SpellTaken = 186;
	/// <summary>String 187 srcomp, skillraisecomp – "becomes more skilled".</summary>
	private const int SkillRaised = 187;
	/// <summary>TextMsg# 1800 … 1802 – the skill names (skpcomp).</summary>
	private const int SkillNames = 1800;
	/// <summary>TextMsg# 3900 ff. – the a/an table.</summary>
	private const int PrefixCapital = 3900;
	/// <summary>TextMsg# 9900 ff. – the trap messages.</summary>
	private const int TrapNames = 9900;
	/// <summary>Spoken string 83 – the name of a box that has none of its own.</summary>
	private const int ObjectName = 83;
	/// <summary>"Select ch_npccol, npccolour" (COMMON.INC 20, 45) – let npccolour.</summary>
	private const char NpcColour = '\u0008';
	/// <summary>"Select ch_deaultbak, defaultcol"  (COMMON.INC 21, 51) – let defaultcol.</summary>
	private const char DefaultColour = '\u0001';
	/// <summary>
	/// The same table serves both Combat lookups (3400 + k) and plain Text lookups. A number it
	/// lacks throws KeyNotFoundException.
	/// </summary>
	private readonly StringTable _strings;
	/// <summary>Fightnu's NAMEN/CURSENAME – the combatants' names and options.</summary>
	private readonly FightText _names;
	public GameLines(StringTable strings, FightText names)
	{
		_strings = strings;
		_names = names;
		// Until a caller sets BoxName, every box label falls back to spoken string 83.
		BoxName = static tag => string.Empty;
	}
	/// <summary>NPCCHANGETEXT – the status line for a member's
	/// hitpoints (ability, trait or spell) is raised or lowered. A script line
	/// overrides the built-in ones; any other kind is no line.</summary>
	public string? NpcChange(int kind, int who, int value)
	{
		var name = _names.MyName(who);
		// For kinds 1 and 2, the sign of value only picks the gain or the loss line, and value is
		// passed on with its sign. For kinds 3 to 9 it is an index added to a name base: kind 3
		// with value 2 names ability text 1102. Kinds outside 1 to 9 give null, not an empty
		// string.
		return kind switch
		{
			// String 177 and 178, the script's lethal lines
			1 => CFormat.Sprintf(
				_strings.Combat(value < 0 ? LosesHitPointsByScript : GainsHitPointsByScript), name,
				value),
			// String 179 gainhitcomp, 180 lossehitcomp
			2 => CFormat.Sprintf(
				_strings.Combat(value < 0 ? LosesHitPoints : GainsHitPoints), name, value),
			// String 181 gaincomp, 182 losecomp, with the stat name
			3 => CFormat.Sprintf(_strings.Combat(AbilityRaised), name,
				_strings.Text(AbilityNames + value)),
			4 => CFormat.Sprintf(_strings.Combat(AbilityLowered), name,
				_strings.Text(AbilityNames + value)),
			// String 183 gaintraitcomp, 184 losetraitcomp, with the trait name
			5 => CFormat.Sprintf(_strings.Combat(TraitGiven), name,
				_strings.Text(TraitNames + value)),
			6 => CFormat.Sprintf(_strings.Combat(TraitTaken), name,
				_strings.Text(TraitNames + value)),
			7 => CFormat.Sprintf(_strings.Combat(SpellGiven), name,
				_names.SpellName(value)),
			8 => CFormat.Sprintf(_strings.Combat(SpellTaken), name,
				_names.SpellName(value)),
			// String 187 srcomp, "<member> becomes more skilled at <skill>!", with
			// the skill name – FSkilli()
			9 => CFormat.Sprintf(_strings.Combat(SkillRaised), name,
				_strings.Text(SkillNames + value)),
			_ => null,
		};
	}
	/// <summary>The spoken game lines (IMPEDIT.CPP and GAMEUNIT.CPP). They
	/// open with the member's bare first name.</summary>
	private string Spoke(int n, params object[] args) =>
		CFormat.Sprintf(_strings.Text(SpokeBase + n), [.. args]);
	/// <summary>FGAMEEVENTLINE(line, who, value, t) – the status lines of the boon
	/// bonuses and of the fire, pool and lava effects and their counters. A blessing
	/// writes the negative lines for a negative adjustment.</summary>
	public IReadOnlyList<string> Event(EventLine line, int who, int value)
	{
		var name = _names.MyName(who);
		// A blessing of zero hitpoints matches neither guard and falls to the default, so it
		// writes no line. Death and poison pass on whatever lines FightText's report gives.
		return line switch
		{
			// blgain% and blloss% – "<member> gains n hit points."/"<member> loses..."
			EventLine.BlessingHitPoints when value > 0 =>
			[CFormat.Sprintf(_strings.Combat(GainsHitPoints), name, value)],
			EventLine.BlessingHitPoints when value < 0 =>
			[CFormat.Sprintf(_strings.Combat(LosesHitPoints), name, value)],
			// blgtnt% and blrmnt% – "<member> gains the ability X!".
			EventLine.BlessingAbility => [CFormat.Sprintf(_strings.Combat(GainsAbility), name, _strings.Text(AbilityNames + value))],
			// blgttt% and blrmtt% – "<member> gains the trait X!".
			EventLine.BlessingTrait => [CFormat.Sprintf(_strings.Combat(GainsTrait), name, _strings.Text(TraitNames + value))],
			// the damageline – "You are weakened by fatigue and take d damage."
			EventLine.Damage => [Spoke(EventDamage, name, value)],
			// Callee_Line – FightText's Death report.
			EventLine.CalleeLine => _names.Fight(new FightReport(FightLine.Death, who, -1, 0, 0, -1, 0)),
			// PoisLine – FightText's Effect report in the caster's colours
			EventLine.PoisonLine => _names.Fight(new FightReport(FightLine.Effect, who, -1, 0, 0, Poisons, 0)),
			// vitaline, poisonline
			EventLine.PoolRestores => [Spoke(PoolVitalizes, name)],
			EventLine.PoolPoisons => [Spoke(PoolPoisons, name)],
			// burnline
			EventLine.FireBurns => [Spoke(FireBurns, name)],
			EventLine.FireHeals => [Spoke(FireHeals, name)],
			// lavaburnline
			EventLine.LavaBurns => [Spoke(LavaBurns, name)],
			// fpmessage, the Essense of Fire protects from damage
			EventLine.FireProtected => [Spoke(FireProtected, name)],
			_ => [],
		};
	}
	/// <summary>The lines a box gives up its contents with, box by box. A lock is
	/// left unnamed (DoBox asks WhatItem with it clear); a chest answers with its
	/// name.</summary>
	public Func<int, string> BoxName { get; set; }
	/// <summary>A box's own line – the general box name when there is nothing
	/// to say.</summary>
	private string BoxLabel(int tag)
	{
		var name = BoxName(tag);
		// Null and empty from BoxName both fall back to the general box name, text 5083.
		return string.IsNullOrEmpty(name)
			? _strings.Text(SpokeBase + ObjectName)
			: name;
	}
	/// <summary>FTRAPLINE(<c>how</c>, <c>what</c>, <c>member</c>) – answers with the
	/// string for the nth trap with member and what as parameters. Some lines read
	/// a / an before the name of a trap, so we keep its table in memory and can
	/// decide how to print the name.</summary>
	public string Trap(TrapLine line, int member, int what)
	{
		var who = _names.MyName(member);
		// Only a blown or disarmed trap names the trap, from text 9900 + what. The other lines
		// take what as a box tag for BoxLabel, and some ignore it.
		var name = line is TrapLine.Blown or TrapLine.Disarmed
			? _strings.Text(TrapNames + what)
			: string.Empty;
		// Blown passes text 3901 ahead of the name when FightText's article for it equals text
		// 3951, else text 3900. Jammed reads text 5143 as it stands, with nothing filled in.
		// Unknown lines give an empty string.
		return line switch
		{
			// blast, the name can be preceded by the constant that means a/an
			TrapLine.Blown => Spoke(81, who, _strings.Text(PrefixCapital + (_names.Article(name) == _strings.Text(3951) ? 1 : 0)), name),
			TrapLine.Pried => Spoke(157, BoxLabel(what)),
			TrapLine.NotPried => Spoke(158, BoxLabel(what)),
			TrapLine.Jammed => _strings.Text(5143),
			TrapLine.Disarmed => Spoke(85, who, name),
			TrapLine.NoTrap => Spoke(115, who),
			TrapLine.NothingQuiet => Spoke(141, who),
			TrapLine.JammedNow => Spoke(144, who),
			TrapLine.StillShutQuiet => Spoke(145, who),
			TrapLine.StillShut => Spoke(84, who),
			TrapLine.SprungFromAfar => Spoke(142, who, BoxLabel(what)),
			_ => string.Empty,
		};
	}
	/// <summary>FTRADELINE(how, member, what, <c>putat</c>) – answers with the
	/// string for the nth trade line with the member and item as parameters.</summary>
	public string Trade(TradeLine line, int member, string item, int price) => line switch
	{
		// "<member> bought x for n gold pieces"
		TradeLine.Bought => CFormat.Sprintf(_strings.Combat(175), _names.MyName(member), item,
			price.ToString(System.Globalization.CultureInfo.InvariantCulture)),
		// "<member> sold x for n gold pieces"
		TradeLine.Sold => CFormat.Sprintf(_strings.Combat(176), _names.MyName(member), item,
			price.ToString(System.Globalization.CultureInfo.InvariantCulture)),
		// "<member> checks out <item>"
		_ => CFormat.Sprintf(_strings.Combat(60), _names.MyName(member), item),
	};
	/// <summary>FFALLDAMLINE(member, amount, t) – "<member> takes <amount>
	/// damage from falling!". The fatal fall is the <see cref="Core.Fight.FightLine.Death"/>
	/// report.</summary>
	public string Fall(int member, int amount) => CFormat.Sprintf(_strings.Combat(9), _names.MyName(member),
		amount);
	/// <summary>FCURSELINE(<c>line</c>, <c>member</c>, <c>value</c>, <c>item</c>,
	/// <c>t</c>, <c>text</c>) writes the new status line for what a curse or a
	/// potion does – its hitpoints, its hit, an ability, its spells or its lot.</summary>
	public string Curse(CurseLine line, int member, int value, string item) => line switch
	{
		// The new ability in "<member> has lost their X ability!"
		CurseLine.AbilityLost => CFormat.Sprintf(_strings.Combat(205), _names.MyName(member),
			_strings.Text(AbilityNames + value)),
		CurseLine.LifeLostOne => CFormat.Sprintf(_strings.Combat(206), _names.MyName(member), value),
		CurseLine.LifeLost => CFormat.Sprintf(_strings.Combat(207), _names.MyName(member), value),
		// The drained line and the torn to pieces line, with the member and the item
		CurseLine.Drained => Spoke(125, _names.MyName(member), item),
		_ => Spoke(124, _names.MyName(member), item),
	};
	/// <summary>TRPBITELINE(a, t) – the line a vampire's bite tells: dead or torn
	/// to pieces. The hitpoints is the <see cref="Core.Fight.FightLine.Damage"/> report.</summary>
	public string Vampire(int member, bool dead) => Spoke(dead
		? 88
		: 89, _names.MyName(member));
	/// <summary>FREFUSELINE(<c>who</c>, brtb_nochase, t) and
	/// FREFUSELINE(<c>who</c>, brta_refuselist, t) – a charmed creature refuses to
	/// go on an adventure it stood to gain from, a wanderer scorns.</summary>
	public string Refusal(int member, bool charmed) => CFormat.Sprintf(_strings.Combat(charmed
		? 150
		: 154), [_names.MyName(member)]);
	/// <summary>String 2900 or 2901 – the line that names a clock's phase.</summary>
	public string PhaseClock(bool turnBased) => _strings.Text(turnBased ? 2900 : 2901);
	/// <summary>FREMARKLINE(npc, <c>thought</c>, t) – the mind of a creature we have
	/// opened up is written in the creature's colours, its name in capitals then a
	/// colon before and the mind after – compcol1, then compcol0.</summary>
	public string Thought(int npc, string thought) => $"{NpcColour}{_names.MyName(npc).ToUpperInvariant()}: " +
		$"{DefaultColour}{CFormat.Sprintf(_strings.Combat(
			155), thought)}";
	/// <summary>String 193 – FNOTHOUGHT. The message to write when we cannot see a
	/// creature's mind: it is not run through <see cref="CFormat.Sprintf(string,object[])">Sprintf</see>,
	/// so the %'s are printed as they are.</summary>
	public string NoThought() => _strings.Combat(
		193);
	/// <summary>
	/// Spoken 82 is text 5082, filled with the member's name and the box's label.
	/// </summary>
	public string Rate(int member, int tag) => Spoke(82, _names.MyName(member), BoxLabel(tag));
	/// <summary>FLINE(<c>line</c>, <c>giver</c>, <c>receiver</c>, <c>item</c>, text)
	/// writes the line that opens a hand decision – a gift handed over, a lot
	/// taken, refused or left as it is.</summary>
	public string Give(GiveLine line, int giver, int receiver, string item) => line switch
	{
		// gvctext% and gmtext% – "<member%> gives <item>."
		GiveLine.MemberGives => CFormat.Sprintf(_strings.Combat(58), _names.MyName(giver), item),
		GiveLine.CreatureGives => CFormat.Sprintf(_strings.Combat(59), _names.MyName(giver), item),
		// rmctext%, rmtext% and lmtext%
		GiveLine.Refused => CFormat.Sprintf(_strings.Combat(60), _names.MyName(receiver), item),
		// "<member or creature> takes <item>."
		_ => CFormat.Sprintf(_strings.Combat(61), _names.MyName(receiver), item),
	};
	/// <summary>FGOLDRETURN(member, gold is_gold, <c>how</c>, <c>item</c>) /
	/// FCARRIEROVERFLOW(: member, gold od_gold, how: tl_carrierstolen) /
	/// FCARRIEROVERWEIGHT(: member, gold ow_gold, how: tl_carrierstolen)</summary>
	public string? Receipt(Core.Items.Receipt how, int member, string item, bool fits, int gold)
	{
		var who = _names.MyName(member);
		return how switch
		{
			// "<member% steals some gold from you. they give <item> a good
			// shove and it rolls towards you."
			Core.Items.Receipt.Stolen when gold > 0 => CFormat.Sprintf(_strings.Combat(
					115), who,
				gold),
			// "<member% runs towards you and handles <x> to you eagerly."
			Core.Items.Receipt.Stolen => fits
				? CFormat.Sprintf(_strings.Combat(
						119), who, _names.Article(item).ToLowerInvariant(),
					item)
				: CFormat.Sprintf(_strings.Combat(
					121), who),
			// "<member> retrieves the <item> for you and hands it over."
			Core.Items.Receipt.Returned when gold <= 0 => CFormat.Sprintf(_strings.Combat(
					116),
				who, item),
			// "<member> returns the gold you had given them."
			_ when gold > 0 => CFormat.Sprintf(_strings.Combat(114), who, gold),
			// Nothing of it fits – leave it at the member's feet.
			_ => null,
		};
	}
	/// <summary>FSPOKEGIVELINE(6 / 7 / 10, member, <c>item</c>, t) – what a gift
	/// that was not wanted answers with.</summary>
	public string Hand(GiveResult result, int receiver, string item) => result switch
	{
		GiveResult.NotTaken => Spoke(91, _names.MyName(receiver)),
		GiveResult.Equipped => Spoke(90, item),
		_ => Spoke(92, _names.MyName(receiver), item),
	};
	/// <summary>FZNETMAGNITEMLINE(member, value, t) – gbgoldtrapline</summary>
	public string Award(int member, int amount) => CFormat.Sprintf(_strings.Combat(113), _names.MyName(member), amount);
}
