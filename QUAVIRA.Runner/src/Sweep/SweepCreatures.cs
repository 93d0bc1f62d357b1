using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>Every creature kind the save can summon, set against the party to see whether it ever strikes.</summary>
internal static class SweepCreatures
{
	/// <summary>
	/// Kinds 0 to 399 are asked; those without a template are skipped and not counted.
	/// </summary>
	private const int MostKind = 400;
	private const int FightFrames = 400;
	private const int NearDistance = 250;
	private const int WatchEvery = 10;

	/// <summary>Fights every kind the save holds a template for and notes, for each one that never strikes, why.</summary>
	public static void Run(SweepContext sweep)
	{
		// Used only to ask which kinds have a template; each fight builds its own arena.
		var first = sweep.Start(0);
		int kinds = 0;
		for (int kind = 0; kind < MostKind; kind++)
		{
			if (first.Game.Summoned(kind) == null)
				continue;
			kinds++;
			sweep.Guard("creature", $"kind {kind}", () =>
			{
				string? why = Strikes(sweep, kind);
				if (why != null)
					sweep.Log.Add("creature", $"kind {kind}", "NOTE", why);
			});
		}
		sweep.Log.Add("creature", "kinds", "NOTE", $"{kinds} kinds with a template of {MostKind} tried");
	}

	/// <summary>One creature of the kind made a little way from the party, stepped against for a window: null when it strikes,
	/// otherwise how it fared closer in and the reason it will never want to.</summary>
	internal static string? Strikes(SweepContext sweep, int kind)
	{
		// Made at 800 first; the closer fight is run only when that one never strikes.
		var far = Fight(sweep, kind, distance: 800);
		if (far.Hit)
			return null;
		var near = Fight(sweep, kind, NearDistance);
		return (near.Hit ? $"struck only when made at {NearDistance} units (moved {far.Moved} units from 800), hit points {far.HitPoints}"
			: $"no strike at 800 or at {NearDistance} units in {FightFrames} frames (moved {far.Moved} units), hit points {far.HitPoints}")
			+ $"; {far.Reason}";
	}

	private static (bool Hit, int HitPoints, int Moved, string Reason) Fight(SweepContext sweep, int kind, int distance)
	{
		var arena = new SweepArena(sweep, kind, distance, facesParty: true);
		// Thrown so that Guard logs the kind as an EXCEPTION instead of noting a reason.
		if (arena.Creature < 0)
			throw new InvalidOperationException("MakeCreature gave no slot for a kind with a template");
		arena.Play.Click(ClassicInterface.ModeBall(0));
		int reports = arena.Game.World.Log.Reports.Count;
		var start = arena.Game.World.Creatures[arena.Creature].Position;
		int hole = PartyHitPoints(arena);
		bool struck = false;
		// 400 frames checked every 10 give 40 samples; an attack begun and ended between samples
		// escapes the action check, but its report or lost hit points still count.
		for (int f = 0; f < FightFrames; f += WatchEvery)
		{
			arena.Play.Frames(WatchEvery);
			// The creature's action codes for an attack begun count as a strike.
			struck |= arena.Game.World.Creatures[arena.Creature].Action is 2 or 3 or 4 or 10;
		}
		var creature = arena.Game.World.Creatures[arena.Creature];
		// Distance on the ground only, X and Z, cut to whole units: moving 30 and 40 gives 50.
		int moved = (int)Math.Sqrt((double)((creature.Position.X - start.X) * (creature.Position.X - start.X)
			+ (creature.Position.Z - start.Z) * (creature.Position.Z - start.Z)));
		bool hit = struck || arena.Game.World.Log.Reports.Count > reports || PartyHitPoints(arena) < hole;
		return (hit, creature.HitPoints, moved, hit ? "" : Reason(creature));
	}

	/// <summary>
	/// The party is read as creature slots 0 to 5.
	/// </summary>
	private static int PartyHitPoints(SweepArena arena) => Enumerable.Range(0, 6).Sum(m => arena.Game.World.Creatures[m].HitPoints);

	/// <summary>The game's own reasons a creature never starts a fight, in the order the record reads them: a scripted NPC fights
	/// only under its script, a wanderer or a body without the dangerous bit, a fleeing kind, or a creature whose record has no
	/// blow, shot, power or theft at all.</summary>
	private static string Reason(Creature c)
	{
		// The first matching reason wins, so a scripted NPC that also has the pacifist bit is
		// reported as scripted.
		if (c.Species != 0)
			return $"scripted NPC (NPC {c.Species}): it fights only when its script says so";
		// Both bits together mean ambient, so this is checked before the pacifist bit alone.
		if ((c.AiFlags & 0x20000000) != 0 && (c.AiFlags & 1) != 0)
			return "ambient critter (never starts a fight)";
		if ((c.AiFlags & 1) != 0)
			return "harmless (a mount, ship, raft or scenery: the pacifist flag)";
		if ((c.AiFlags & 0x2000) != 0)
			return "runs away";
		var type = c.Type;
		if (type.CanMelee == 0 && type.CastChance == 0 && type.Item1SpellChance == 0 && type.Item2SpellChance == 0
			&& type.StealChance == 0)
			return "no attack in its record (no weapon, spell, special power or theft)";
		return "SHOULD FIGHT: it has an attack and no reason to hold back";
	}
}
