using System.Text;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>
/// Every NPC talked to (sweep_npcs_level): a member is placed facing each NPC with a script in
/// each level, the greeting and its answers are paged through, then each keyword the talk screen
/// offers; faults are logged, and a silence names whether the NPC was held or never greeted.
/// </summary>
internal static class SweepNpcs
{
	private const int GreetFrames = 900;
	private const int AnswerFrames = 300;
	private const int MostPages = 10;
	private const int MostKeywords = 6;

	/// <summary>
	/// Every level's NPCs with a script, each talked to under a guard.
	/// </summary>
	public static void Run(SweepContext sweep)
	{
		// Levels 0 to 12 in turn. A level whose game cannot be built gets one EXCEPTION row and is
		// skipped.
		for (int spoke = 0; spoke < 13; spoke++)
		{
			int[] slots;
			QUAVIRA.Core.Vec3[] spots;
			try
			{
				// NPC slots and positions are copied from a throwaway game, because each talk
				// builds its own fresh game and must not inherit another's state.
				WalkWorld world = new WalkGame(sweep.Start(spoke)).World;
				slots = [.. world.Npcs.Active];
				spots = [.. from n in slots select world.Creatures[n].Position];
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				sweep.Log.Add("npc", $"level {spoke}", "EXCEPTION", SweepContext.Describe(e));
				continue;
			}
			sweep.Log.Add("npc", $"level {spoke}", "NOTE", $"{slots.Length} NPCs with a script");
			for (int i = 0; i < slots.Length; i++)
			{
				int slot = slots[i];
				QUAVIRA.Core.Vec3 spot = spots[i];
				sweep.Guard("npc", $"level {spoke} creature {slot}", () => Talk(sweep, spoke, slot, spot));
			}
			// Every talk builds a whole game, so memory is reclaimed between levels.
			GC.Collect();
		}
	}

	/// <summary>
	/// Stand a member 1200 units from the NPC facing it, wait for the greeting, answer page by page
	/// until the conversation ends, then ask each keyword the talk screen offers.
	/// </summary>
	private static void Talk(SweepContext sweep, int spoke, int slot, QUAVIRA.Core.Vec3 at)
	{
		// The member stands 1200 units back along Z and 1000 up in Y, facing the NPC. An NPC at
		// (500, y, 3000) gives a spot of (500, y+1000, 1800), with a heading toward +Z.
		float standZ = at.Z - 1200f; // on the standing spot's centre line
		WalkGame game = new(
			LevelLoader.Placed(
				sweep.Start(spoke),
				[at.X, at.Y + 1000f, standZ, CreatureMotion.Heading((int)at.X, (int)standZ, (int)at.X, (int)at.Z)]));
		var play = new SweepInput(game);
		WalkNpcTalk talk = game.World.Npcs;
		string item = $"level {spoke} creature {slot}";

		bool greeting;
		// Polls in 30-frame steps, up to 900 frames, and stops at the first step that leaves
		// replies open.
		for (int i = 0; i < GreetFrames && talk.Replies is null; i += 30)
		{
			play.Frames(30);
		}
		// The greeting is read from the NPC's own flags, so it counts even if no reply ever
		// showed.
		greeting = game.World.Creatures[slot].NpcGreeted.Any(g => g != 0);
		for (int page = 0; page < MostPages; page++)
		{
			NpcReplies? answer = talk.Replies;
			if (answer is null)
			{
				break;
			}
			// Answers cycle through the offered choices: with 3 answers, page 4 picks answer 1.
			// Math.Max keeps an empty answer list from dividing by zero.
			play.Answer(page % Math.Max(1, answer.Answers.Count));
			play.Frames(AnswerFrames);
		}
		// Then each keyword the talk screen offers, answered page by page.
		play.Ball(4);
		play.Frames(1);
		WalkWorld world = game.World;
		// At most six keywords, decoded as Latin-1. When no talk screen is open there are none,
		// and the keyword loop does nothing.
		List<string> keywords = [.. (game.Interface.Screen.Talk?.Lines ?? []).Select(w => Encoding.Latin1.GetString(world.Lexicon.Text(w))).Take(MostKeywords)];
		for (int k = 0; k < keywords.Count; k++)
		{
			play.Answer(k);
			play.Type("");
			play.Frames(AnswerFrames);
			for (int page = 0; page < MostPages && talk.Replies is not null; page++)
			{
				play.Answer(0);
				play.Frames(AnswerFrames);
			}
		}
		// Faults are reported even when the NPC also spoke.
		foreach ((int where, string what) in talk.Faults)
		{
			sweep.Log.Add("npc", item, "FAULT", $"npc {where}: {what}");
		}
		if (talk.Said == 0)
		{
			Creature npc = game.World.Creatures[slot];
			Creature who = game.World.Creatures[game.World.Steered];
			QUAVIRA.Core.Events.HoldTriggers? holds = game.World.Events?.World.Holds;
			// -1 when the level has no hold data or the NPC is not among the first Count held
			// creatures. Only a found index reads a radius.
			int held = holds is null ? -1 : Array.IndexOf(holds.Creatures, slot, 0, holds.Count);
			sweep.Log.Add("npc", item, "NOTE", "said nothing in the sweep's talk: " + Silence(npc, who, greeting, held < 0 ? null : holds!.Radii[held]));
		}
	}

	/// <summary>
	/// Name why a talk produced no line: the NPC was held, was greeted but its script ended without
	/// a line, or was never greeted.
	/// </summary>
	private static string Silence(Creature npc, Creature steered, bool greeted, float? holdRadius)
	{
		QUAVIRA.Core.Vec3 from = QUAVIRA.Core.Collision.VectorMath.Delta(npc.Position, steered.Position);
		// The distance is truncated to whole units, for the message only.
		int units = (int)Math.Sqrt(QUAVIRA.Core.Collision.VectorMath.Dot(from, from));
		if (npc.Action == 13)
		{
			// A held creature is greeted by nobody: what releases it is its hold trigger's radius,
			// or else a level trigger.
			string hard = holdRadius is float radius
				? $"it rises when a member comes within {radius} units, CheckHoldTrigger_)"
				: "a level trigger lets it go)";
			return $"held, {units} units away (NpcRadiusMove_ greets no held creature; {hard}";
		}
		return greeted
			? "greeted; the greeting resumes the script at its start, which ended without a line (flag 0 is " + npc.Mind?.Flags[0]
			  + ": a script whose start is its set-up, guarded by flag 0, ends there once set up)"
			: $"never greeted ({units} units away at the end, greeting reach {npc.NpcGreetRange}, action {npc.Action})";
	}
}
