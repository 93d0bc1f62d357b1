using System;
using System.Collections.Generic;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.World;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// Decoded, immutable payload extracted from a level file before the live
/// level contents are built from it.
/// </summary>
/// <param name="Creatures">Starting creature records.</param>
/// <param name="CreatureModels">Per creature type: model name + animation start frame.</param>
/// <param name="CreatureCount">Creature count.</param>
/// <param name="Objects">Static scenic object records.</param>
/// <param name="Nav">Starting navigation data.</param>
/// <param name="RandomSeed">Raw random seed at parse time.</param>
public sealed record LevelContentsData(
	IReadOnlyList<StartingCreature> Creatures,
	IReadOnlyDictionary<int, ScenicCreature> CreatureModels,
	int CreatureCount,
	IReadOnlyList<ScenicObject> Objects,
	StartingNav Nav,
	uint RandomSeed
)
{
	/// <summary>Starting props keyed by id.</summary>
	public Dictionary<int, StartingProp> Props { get; init; } = new();

	/// <summary>Builds a prop from an id, a position and angles.</summary>
	public Func<int, Vec3, Vec3, NewProp>? PropMaker { get; init; }

	/// <summary>Looks up a summoned creature and its model name; none by default.</summary>
	public Func<int, (StartingCreature Creature, string ModelName)?> Summoned { get; init; } = _ => null;

	/// <summary>Decoded foliage batches.</summary>
	public IReadOnlyList<ScenicFoliage> Foliage { get; init; } = Array.Empty<ScenicFoliage>();

	/// <summary>Foliage draw settings.</summary>
	public FoliageDraw FoliageDraw { get; init; } = new FoliageDraw(0, 1);

	/// <summary>Texture frames of the props.</summary>
	public IReadOnlyList<int> PropTextureFrames { get; init; } = Array.Empty<int>();

	/// <summary>Starting entries.</summary>
	public IReadOnlyList<StartingEntry>? FreshEntries { get; init; }
}

/// <summary>
/// One creature model's display record: the model name + animation start frame.
/// </summary>
/// <param name="ModelName">The model file name.</param>
/// <param name="Frame">Animation start frame.</param>
public readonly record struct ScenicCreature(string ModelName, int Frame);

/// <summary>
/// One static scenic object's display record: the model name + facing angles
/// + picture frame.
/// </summary>
/// <param name="ModelName">The model file name.</param>
/// <param name="Angles">Facing angles.</param>
/// <param name="Frame">Picture frame.</param>
/// <param name="Placed">Placement record.</param>
public sealed record ScenicObject(string ModelName, Vec3 Angles, int Frame, StartingObject Placed);

/// <summary>
/// One decoded foliage-batch record.
/// </summary>
/// <param name="Record">Batch record number.</param>
/// <param name="ByKind">The batch entries per model kind.</param>
public sealed record ScenicFoliage(int Record, IReadOnlyList<ScenicObject> ByKind);
