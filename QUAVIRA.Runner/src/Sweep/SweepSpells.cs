using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>
/// Every spell cast both ways (sweep_spells): the full mana is loaded, the spell readied and cast
/// once at a creature in the picture and once at the party. A cast whose footprint (effects made,
/// mana left, log reports and messages sent) is unchanged is logged as a note.
/// </summary>
internal static class SweepSpells
{
	private const int Mana = 500;
	private const int CastFrames = 120;
	private const int TestKind = 1;

	/// <summary>
	/// Every spell row at a creature and at the party.
	/// </summary>
	public static void Run(SweepContext sweep)
	{
		// The table size comes from a fresh start of level 0 and is taken to be the same
		// everywhere.
		int spells = sweep.Start(0).Game.Spells.Count;
		sweep.Log.Add("spell", "table", "NOTE", $"{spells} rows");
		for (int spell = 0; spell < spells; spell++)
		{
			int row = spell;
			// Each direction has its own guard, so a fault at the creature still lets the party
			// cast run.
			sweep.Guard("spell", $"row {row} at a creature", () => Cast(sweep, row, false));
			sweep.Guard("spell", $"row {row} at the party", () => Cast(sweep, row, true));
		}
	}

	private static void Cast(SweepContext sweep, int row, bool atMember)
	{
		var arena = new SweepArena(sweep, TestKind, 800, false);
		(WalkGame game, SweepInput? play) = (arena.Game, arena.Play);
		PartyMember member = game.World.Inventory.Members[arena.Member];
		// Every school is set to 500, maximum and current, so each cast starts from the same full
		// mana.
		for (int school = 0; school < member.MaxMana.Length; school++)
		{
			member.MaxMana[school] = Mana;
			member.Mana[school] = Mana;
		}
		if (!game.ReadySpell(row))
		{
			// A refused ready is thrown so the guard records it as a fault row.
			throw new InvalidOperationException($"row {row} is outside the spell table");
		}
		// The portrait is the member's place in party order, which need not equal its member
		// index.
		int portrait = game.World.World.Party.IndexOf(arena.Member);
		(int made, int spent, int reports, int messages) before = Footprint(game, member);
		if (atMember)
		{
			play!.Click(ClassicInterface.Portrait(portrait));
		}
		else
		{
			if (arena.Creature < 0)
			{
				throw new InvalidOperationException("no creature was made to cast at");
			}
			int where = arena.CreaturePick();
			// When the creature is off the picture nothing is clicked, yet frames still run, so a
			// "changed nothing" note usually follows.
			if (where >= 0)
			{
				play!.Use(where);
			}
			else
			{
				sweep.Log.Add("spell", $"row {row} at a creature", "NOTE", "the creature was not in the picture");
			}
		}
		play!.Frames(CastFrames);
		(int made, int spent, int reports, int messages) after = Footprint(game, member);
		// Tuple equality compares all four counts. Any new effect, change in summed mana, report
		// or message counts as the cast doing something.
		if (after == before)
		{
			sweep.Log.Add(
				"spell",
				$"row {row} {(atMember ? "at the party" : "at a creature")}",
				"NOTE",
				"the cast changed nothing: no effect made, no mana spent, no line written");
		}
	}

	/// <summary>
	/// Spent is the sum of mana still held across schools, so a drop means mana was used.
	/// </summary>
	private static (int Made, int Spent, int Reports, int Messages) Footprint(WalkGame game, PartyMember member) =>
		(game.World.Effects.Made,
			Enumerable.Range(0, member.Mana.Length).Sum(school => member.Mana[school]),
			game.World.Log.Reports.Count,
			game.World.Messages?.Sent.Count ?? 0);
}
