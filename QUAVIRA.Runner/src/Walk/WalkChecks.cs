using QUAVIRA.Core;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Runner.Walk;

public static class WalkChecks
{
	public static uint FrameTarget(WalkGame game) => game.World.Simulation.Target;
	/// <summary>
	/// A world without events counts 0 switches.
	/// </summary>
	public static int SwitchesOn(WalkGame game) => game.World.Events?.World.Switches.Count(s => s.On != 0) ?? 0;

	// A drop of whatever the dead left behind (SPELL.md 4.10); the first kind left, else kind 1.
	public static (int Kind, int Id) DropLoot(WalkGame game, float x, float y, float z)
	{
		int kind = 0;
		// Stops at the first creature holding a positive kind. FirstOrDefault yields 0 when none
		// does.
		for (int i = 0; i < game.World.Creatures.Count && kind == 0; i++)
			kind = game.World.Creatures[i].Loot.FirstOrDefault(k => k > 0);
		// With no loot anywhere, kind 1 is dropped.
		kind = kind > 0 ? kind : 1;
		int id = game.World.Items.World.Drop(kind, new Vec3(x, y, z), 0, (InventoryItem?)null);
		return (kind, id);
	}
}
