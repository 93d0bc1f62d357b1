/*
 * Picks a creature type's turning model from its kind flags, loading each model's BSP collision
 * hull and placed models into a mover once and caching it by slot. For tests the flags in turn, so
 * a later match replaces an earlier one: the wreck bit beats the raft bit, which beats the ship
 * bit, and no bit gives null.
 */
using QUAVIRA.Content;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Physics;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Walk;

// The ship and the wreck share one model and differ in their turning kind.
sealed class TurningModels(IGameFiles files, ClipHullSizes hulls)
{
	const string ModelRoot = "models/";
	const string WarshipModel = ModelRoot + "monster/WARSHIP.BSP";
	const string RaftModel = ModelRoot + "monster/RAFT.BSP";

	const int ShipBit = 0x40;
	const int WreckBit = 0x80;
	const int RaftBit2 = 0x01;
	const uint ShipKind = 2; // ship_end_turning
	const uint WreckKind = 1; // wreck_turning

	const int Ship = 0;
	const int Raft = 1;
	const int Wreck = 2;

	/// <summary>
	/// Ship and Wreck read the same file but fill separate slots, so each gets its own mover.
	/// </summary>
	readonly TurningModel?[] _loaded = new TurningModel?[3];

	public StartingTurning? For(CreatureType type, SavedTurning saved)
	{
		StartingTurning? turning = null;
		if ((type.KindFlags & ShipBit) != 0)
			turning = new StartingTurning(Model(Ship, WarshipModel), ShipKind, saved);
		if ((type.KindFlags2 & RaftBit2) != 0)
			turning = new StartingTurning(Model(Raft, RaftModel), ShipKind, saved);
		if ((type.KindFlags & WreckBit) != 0)
			turning = new StartingTurning(Model(Wreck, WarshipModel), WreckKind, saved);
		return turning;
	}

	TurningModel Model(int global, string name)
	{
		return _loaded[global] ??= Load(name);
	}

	TurningModel Load(string name)
	{
		// The message drops the models/ prefix, so a missing warship reads monster/WARSHIP.BSP.
		if (!files.Exists(name))
			throw new ContentFormatException($"DEEP6: Unable To Load {name[ModelRoot.Length..]}");
		BspLevel level = BspLevel.Parse(files.Read(name));
		return new TurningModel(name, new BspMover(
			BspCollisionData.ToCollisionHull(level), BspCollisionData.ToPlacedModels(level), hulls));
	}
}
