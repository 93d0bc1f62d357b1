using System.Text;
using QUAVIRA.Content;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Replay;
using QUAVIRA.Runner.Walk;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Sweep;

/// <summary>Gives the steered member one item at a time and walks it through the inventory: worn where it fits, invoked, used,
/// laid down and picked up again.</summary>
internal static class SweepItems
{
	private const int UseFrames = 30;
	private const int KindsPerArena = 12;

	/// <summary>How many times a lying item is clicked to pick it up.</summary>
	private const int PickUpTries = 3;

	private static readonly IReadOnlyList<string> Steps = ["give", "wear", "invoke", "use", "drop", "pick up"];

	/// <summary>Walks every kind the item table holds through the steps and counts the steps that ran.</summary>
	public static void Run(SweepContext sweep)
	{
		var kinds = sweep.Start(0).Game.ItemKinds;
		sweep.Log.Add("item", "table", "NOTE", $"{kinds.Count} kinds");
		var done = new int[Steps.Count];
		SweepArena? arena = null;
		// A fresh arena every few kinds.
		for (int kind = 1; kind < kinds.Count; kind++)
		{
			// Copied so the lambdas below take this kind's value.
			int k = kind;
			// True at kinds 1, 13, 25 and so on; since the loop starts at 1, an arena exists
			// before the first Try.
			if (k % KindsPerArena == 1)
				arena = new SweepArena(sweep, kind: 1, distance: 800, facesParty: false);
			string step = "";
			// When Guard catches a fault, step still holds the name of the step that was running.
			if (!sweep.Guard("item", $"kind {k}", () => Try(arena!, sweep.Log, kinds[k], k, done, s => step = s)))
				sweep.Log.Add("item", $"kind {k}", "NOTE", $"stopped at the step '{step}'");
		}
		sweep.Log.Add("item", "steps done", "NOTE",
			string.Join(", ", Steps.Select((n, i) => $"{n} {done[i]}")) + $" of {kinds.Count - 1} kinds");
	}

	/// <summary>One kind through the six steps: <paramref name="done"/>[i] counts the steps that ran, and
	/// <paramref name="at"/> is told each step as it begins.</summary>
	private static void Try(SweepArena arena, SweepLog log, ItemKind made, int kind,
		int[] done, Action<string> at)
	{
		var game = arena.Game;
		var play = arena.Play;
		var world = game.World;
		var member = world.Inventory.Members[arena.Member];
		var inventory = world.Inventory.Inventory;

		at(Steps[0]);
		int slot = inventory.GiveNew(member, kind);
		// No free slot: none of the steps after giving are run or counted.
		if (slot < 0)
			return;
		done[0]++;

		// The first free body slot the kind may be worn on: worn there, then taken off again.
		at(Steps[1]);
		int worn = world.Inventory.Equipment.WornSlots(member, kind);
		// Bit n of the mask stands for body slot 60 + n, e.g. bit 3 is slot 63; a nonzero MayWear
		// means the slot is refused.
		for (int bit = 0; bit < 16 && worn != 0; bit++)
		{
			int candidate = 60 + bit;
			if ((worn & (1 << bit)) == 0 || member.Items[candidate].Id != 0
				|| world.Inventory.Equipment.MayWear(member, candidate, candidate, kind) != 0)
				continue;
			// Moved onto the body and worn, then moved back and worn again, so the member ends as
			// before with the item in its first slot.
			member.Items[candidate] = member.Items[slot].Copy();
			member.Items[slot] = new InventoryItem();
			world.Inventory.Equipment.Wear(member);
			member.Items[slot] = member.Items[candidate].Copy();
			member.Items[candidate] = new InventoryItem();
			world.Inventory.Equipment.Wear(member);
			done[1]++;
			break;
		}

		at(Steps[2]);
		world.ItemUse.Invoke(member, slot, false);
		// Counted once the call returns, whatever the invoke did.
		done[2]++;

		at(Steps[3]);
		// Invoking may have used the item up, so it is used only if it is still there.
		if (member.Items[slot].Id != 0)
		{
			world.ReadyModes[arena.Member] = 17;
			world.ReadyData[arena.Member] = slot;
			// With a creature in the arena, the use is aimed at it.
			if (arena.Creature >= 0 && arena.CreaturePick() is >= 0 and var pick)
				play.Use(pick);
			play.Frames(UseFrames);
			done[3]++;
		}

		at(Steps[4]);
		if (member.Items[slot].Id != 0)
		{
			// Object slots from before the drop, so the new object is the one of this kind whose
			// slot is not in the set.
			var before = world.ItemObjects.Made.Select(m => m.Slot).ToHashSet();
			world.Inventory.DropInWorld(kind, arena.Member, lifted: false, item: member.Items[slot]);
			member.Items[slot] = new InventoryItem();
			play.Frames(UseFrames);
			done[4]++;

			at(Steps[5]);
			var dropped = world.ItemObjects.Made.FirstOrDefault(m => m.Kind == kind && !before.Contains(m.Slot));
			if (dropped == null)
			{
				log.Add("item", $"kind {kind}", "NOTE", made.Model <= 0
					? $"not lying after the drop: '{Name(made)}' has no model ({made.Model}; category {made.Category}), "
					  + $"and PutItemInTheWorld_ makes no object without one"
					: $"not lying after the drop: '{Name(made)}' has the model {made.Model}");
				return;
			}
			// Re-picked until the item is gone, a few tries at most.
			for (int i = 0; i < PickUpTries && world.ItemObjects.Exists(dropped.Slot); i++)
			{
				play.Use(game.Scene.MadeItemPick(dropped.Slot));
				play.Frames(UseFrames);
			}
			// Counted once tried, even if the item still lies; that case is noted below.
			done[5]++;
			if (world.ItemObjects.Exists(dropped.Slot))
				log.Add("item", $"kind {kind}", "NOTE", $"'{Name(made)}' still lies after the pick-up click (the member's "
					+ $"action {world.Creatures[arena.Member].Action}, at {world.Creatures[arena.Member].Position}, the item at "
					+ $"{dropped.Body.Position}, order {world.Motion.OrderType[arena.Member]}, ready mode "
					+ $"{world.ReadyModes[arena.Member]}, inspect trap {world.Controls.InspectTrap[arena.Member]})");
		}
	}

	/// <summary>A kind's in-game name, trailing nulls cut.</summary>
	private static string Name(ItemKind kind) => Encoding.Latin1.GetString(kind.Name).TrimEnd('\0');
}
