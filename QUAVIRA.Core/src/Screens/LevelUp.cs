using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The level-up sequence's per-screen seams as a value (R10 §4.2.58), packed here rather than at the
/// shell: the creation layout (the Done button's field serving both screens), the class tables the
/// skill list reads, the spell catalogue behind the press lists, the spell-name lookup, the
/// string table, and the sound table.
/// </summary>
public sealed record LevelUpSetup(
	ICreationLayout Layout,
	CreationTables Tables,
	SpellIndex Index,
	IReadOnlyList<SpellPlace> Spells,
	Func<int, string> SpellName,
	StringTable Strings,
	SoundCues Sounds);

/// <summary>
/// The standing data level-up needs from wyf.lua: the class tables <see cref="WW.Core.Characters.LevelRules"/>
/// reads, the screen's setup value, and the member lookup the writeback reads (an AI member has no
/// roster record, so the screen supplies an empty one).
/// </summary>
public sealed record LevelUpRules(
	CharacterTables Tables,
	LevelUpSetup Setup,
	Func<int, PartyMember>? Record = null);

/// <summary>
/// One member's full level-up pass (R10 §4.2.58; wyf.lua LevelUp 1989 / LevelUpProc 1959): the
/// level line and the hit-point gain, then the ability screen, the skill screen once per pick, and
/// the spell screen for a handful of classes — the creation screens (<see cref="AbilityPoints"/>)
/// through a creation layout with its Back field stripped (in-game Esc never goes back).
/// Start presents the first script step; after that each step rides its own wait on the screen
/// timer (the 0.2 s clear, the 1 s pauses) in Turn.
/// Implements <see cref="ILevelUpSeams"/> and <see cref="ILevelSeams"/> (SendHitPoints bumps the
/// record's max and the creature's max and current, wyf.lua 2020); <see cref="Record"/> is
/// the script's seat argument.
/// </summary>
public sealed class LevelUpScreen : ILevelUpSeams, ILevelSeams
{
	// sheet.text (sheetText): the talk lines' string numbers and the screen's pauses.
	private const int GainHitPoint = 2742, GainHitPoints = 2743, MadeLevel = 2744, MadeHighLevel = 2745,
		GainAbilityPoints = 2746, GainAbilityPoint = 2775, PickSkill = 2748, PickSkills = 2749,
		Ordinals = 1900, HighLevel = 10, ShowMs = 1000, ClearMs = 200;

	// The status flag the script reads back.
	private const int NetworkStatus = 1;

	private readonly int _member;
	private readonly PartyMember _record;
	private readonly Creature _creature;
	private readonly LevelUpSetup _setup;
	/// <summary>
	/// Pending pauses run in queue order and only the head counts down; an action runs once its own
	/// pause is used up.
	/// </summary>
	private readonly List<(int Ms, Action? Apply)> _waits = [];
	private IEnumerator<LevelUpPause>? _steps;
	private int[] _gains = [];
	private int _picks;
	private int _points;

	public LevelUpScreen(int member, PartyMember record, Creature creature, LevelUpSetup setup)
	{
		_member = member;
		_record = record;
		_creature = creature;
		_setup = setup;
	}

	public int Member => _member;

	public PartyMember Record => _record;

	public SheetBook Page { get; private set; } = SheetBook.Statistics;

	/// <summary>
	/// The screen's three talk lines (R9 §6): the level line, the hit-point gain, and the
	/// ability-point prompt.
	/// </summary>
	public string[] Lines { get; } = ["", "", ""];

	/// <summary>The sheet's skill prompt while a pick screen runs.</summary>
	public string SkillPrompt { get; private set; } = "";

	/// <summary>
	/// Rolls the member up through the three class tables and starts the pass: the first script
	/// step (the level counter) presents straight away, the rest ride the wait tuples.
	/// </summary>
	public void Start(LevelUp rules)
	{
		_steps = rules.Steps(_record, _member).GetEnumerator();
		// The first step is presented now, so Turn only ever continues from a step that has
		// already started.
		Advance();
	}

	public AbilityPoints? Abilities { get; private set; }

	public SkillChoice? Skill { get; private set; }

	public SpellChoice? Spell { get; private set; }

	public bool Done { get; private set; }

	/// <summary>
	/// At most one of the three windows is open at a time; with none open, the screen shows an
	/// empty layout.
	/// </summary>
	public ScreenLayout Layout => (ScreenLayout?)Abilities?.Layout ?? Skill?.Layout ?? Spell?.Layout ?? ScreenLayout.Empty;

	public void Turn(ScreenPointer pointer, int elapsedMs)
	{
		// Manager.lua's wait: the window locks until the pause elapses, then its action runs.
		if (_waits.Count > 0)
		{
			var (ms, apply) = _waits[0];
			// Time left over from a finished pause is not passed on. For example, with 1000 ms
			// queued and 1200 ms elapsed, the pause ends and the extra 200 ms is dropped. Each
			// turn ends at most one pause.
			if (ms > elapsedMs) { _waits[0] = (ms - elapsedMs, apply); return; }
			_waits.RemoveAt(0);
			apply?.Invoke();
			// The pause before an empty window runs ends as the window does (AbilityChoice.Turn's
			// rule): the next script step rides its own wait, or the window closes.
			if (_waits.Count == 0 && Abilities == null && Skill == null && Spell == null)
				Advance();
			return;
		}
		if (Abilities is { } abilities)
		{
			// The ability window runs until it closes (AbilityChoice.Closed); then the next step.
			abilities.Turn(pointer, elapsedMs);
			if (abilities.Closed)
			{
				// The window is dropped before Advance, so Layout and Turn stop routing to it.
				Abilities = null;
				Clear();
				Advance();
			}
		}
		else if (Skill is { } skill)
		{
			skill.Turn(pointer, elapsedMs);
			if (skill.Closed)
			{
				Clear();
				// NextPick either replaces Skill with the next pick screen or nulls it and
				// advances. Skill is therefore not cleared here.
				NextPick();
			}
		}
		else if (Spell is { } spell)
		{
			spell.Turn(pointer, elapsedMs);
			if (spell.Closed)
			{
				Spell = null;
				Clear();
				Page = SheetBook.Statistics;
				Advance();
			}
		}
	}

	/// <summary>
	/// The enumerator's next step (R10 §4.2.58; wyf.lua LevelUpProc). Level/HitPoints queue the 1 s
	/// talk wait; Abilities opens its window after that pause, Skills opens the pick screens
	/// straight away (LevelUpAbilities /255, LevelUpSkills /265); the spell screen opens non-blocking.
	/// </summary>
	private void Advance()
	{
		// Once the script runs out of steps, the pass is Done. Nothing reopens it.
		if (_steps == null || !_steps.MoveNext()) { Done = true; return; }
		switch (_steps.Current)
		{
			case LevelUpPause.Level:
			case LevelUpPause.HitPoints:
				// The script's pause itself (Main.lua 944 / 948).
				_waits.Add((ShowMs, null));
				break;
			case LevelUpPause.Abilities:
				// After the pause the talk lines clear and the ability window opens.
				_waits.Add((ShowMs, () =>
				{
					Clear();
					// _points comes from ChooseAbilities, so that call must come before this pause
					// ends.
					Abilities = new AbilityPoints(_record, _points, new NoBackLayout(_setup.Layout), _setup.Sounds);
				}));
				break;
			case LevelUpPause.Skills:
				Page = SheetBook.Skills;
				NextPick();
				break;
			case LevelUpPause.Spells:
				Page = SheetBook.Spells;
				// _gains comes from ChooseSpells. It stays empty until that call.
				Spell = new SpellChoice(_record, _gains, _setup.Index, _setup.Spells, _setup.SpellName,
					new NoBackLayout(_setup.Layout), _setup.Sounds);
				break;
		}
	}

	/// <summary>Wyf.lua 265: the prompt's count, then the single- or plural-pick screen; one pick used per screen.</summary>
	private void NextPick()
	{
		// With no picks left, the skill screen closes and the sheet returns to statistics before
		// the next step.
		if (_picks <= 0) { Skill = null; Page = SheetBook.Statistics; Advance(); return; }
		// A count of one or less takes the single-pick prompt and screen. Three picks give screens
		// prompting 3, 2, then 1.
		SkillPrompt = CFormat.Sprintf(_setup.Strings.Text(_picks <= 1 ? PickSkill : PickSkills), _picks);
		Skill = new SkillChoice(_record, _picks <= 1, _setup.Tables, new NoBackLayout(_setup.Layout), _setup.Sounds);
		// The count drops after the screen is built, so the prompt shows the picks left including
		// this one.
		_picks--;
	}

	private void Clear() => Array.Fill(Lines, "");

	// The host's two form-change instants: wyf.lua's member-indexed shape writes.
	public void LeaveShape(PartyMember member, int form) => ShapeSheets.Leave(member, form);

	public void TakeShape(PartyMember member, int form) => ShapeSheets.Take(member, form);

	public void Begin() { }

	/// <summary>Wyf.lua 1971: the number in word form; '... a N level member.' at ten, shown after the 0.2 s clear.</summary>
	public void ShowLevel(PartyMember member, int level)
	{
		Clear();
		// Below ten, the ordinal word is read from Ordinals + level, so level 3 reads string 1903.
		// At ten or more, the number itself is formatted.
		var made = level >= HighLevel ? CFormat.Sprintf(_setup.Strings.Text(MadeHighLevel), level) : CFormat.Sprintf(_setup.Strings.Text(MadeLevel), _setup.Strings.Text(Ordinals + level));
		// The lines clear now, and the level line appears once the 0.2 s pause ends.
		_waits.Add((ClearMs, () => Lines[0] = made));
	}

	/// <summary>Wyf.lua 1973: the gain's line comes with <see cref="HitPointsLine"/>.</summary>
	public void ShowHitPoints(PartyMember member) { }

	/// <summary>Wyf.lua 1971: the ability-point prompt.</summary>
	public void ChooseAbilities(PartyMember member, int points)
	{
		_points = points;
		// Zero or one point both use the singular line.
		Lines[2] = CFormat.Sprintf(_setup.Strings.Text(points <= 1 ? GainAbilityPoint : GainAbilityPoints), points);
	}

	public void ChooseSkills(PartyMember member, int picks) => _picks = picks;

	public void ChooseSpells(PartyMember member, int[] gains) => _gains = gains;

	public void Finish() => Clear();

	public void End() { }

	public void CopyToCreature(int member) { }

	public int StatusFlag => NetworkStatus;

	// Wyf.lua 2020: the record's max and the creature's max and current move up together.
	public void SendHitPoints(int member, int gain)
	{
		// All three move by the same gain, so current hit points keep the same distance below the
		// new maximum.
		_record.MaxHitPoints += (short)gain;
		_creature.MaxHitPoints += (short)gain;
		_creature.HitPoints += (short)gain;
	}

	/// <summary>Wyf.lua 1975: the hit-point count behind the line (sheetText 2742 / 2743).</summary>
	public void HitPointsLine(int gain) =>
		Lines[1] = CFormat.Sprintf(_setup.Strings.Text(gain <= 1 ? GainHitPoint : GainHitPoints), gain);

	/// <summary>
	/// The creation layout with its Back field stripped: level-up's every finish exit is
	/// acknowledge-to-close (R9 §6.6) and its screens render no back button, so in-game Esc
	/// doesn't rewind.
	/// </summary>
	private sealed class NoBackLayout(ICreationLayout inner) : ICreationLayout
	{
		private readonly ICreationLayout _inner = inner;

		/// <summary>
		/// Only the three choice layouts are filtered. Pictures and SchoolAt pass through
		/// unchanged.
		/// </summary>
		public ScreenLayout Pictures(CreationStage stage, int count) => _inner.Pictures(stage, count);

		public ScreenLayout Abilities(bool done) => Without(_inner.Abilities(done));

		public ScreenLayout Skills(IReadOnlyList<int> skills, bool done, ScrolledList scroll) =>
			Without(_inner.Skills(skills, done, scroll));

		public ScreenLayout Spells(IReadOnlyList<(int Index, int School, string Name, bool Taken)> spells, bool done) =>
			Without(_inner.Spells(spells, done));

		public int SchoolAt(ScreenPointer pointer) => _inner.SchoolAt(pointer);

		/// <summary>
		/// This drops every Back element and keeps the rest in their order.
		/// </summary>
		private static ScreenLayout Without(ScreenLayout layout) =>
			new([.. layout.Elements.Where(e => e.Command != (int)CreationCommand.Back)]);
	}
}
