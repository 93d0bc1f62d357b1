namespace QUAVIRA.Core.Physics;

using System.Linq;

/// <summary>
/// A per-map plane tree over the tile grid: <see cref="Build"/> cuts the map along the
/// buildings' walls, and each leaf records the building whose interior it lies in. The
/// side a leaf inherits is driven by each split's <see cref="TileBsp.Split.FarSide"/>.
/// </summary>
public sealed record TileBsp(IReadOnlyList<TileBsp.Cut> Nodes, IReadOnlyList<TileBsp.Leaf> Leaves)
{
	/// <summary>
	/// One cut. <paramref name="AcrossX"/> says whether the cut is judged on <c>x</c> or on
	/// <c>z</c>; <paramref name="Front"/> and <paramref name="Back"/> index the children,
	/// and negative indices are leaves.
	/// </summary>
	public readonly record struct Cut(bool AcrossX, int At, int Front, int Back);

	/// <summary>
	/// One piece of the decomposition: the tiles it covers and the building whose interior
	/// it lies in, or <c>-1</c> outside every building.
	/// </summary>
	public readonly record struct Leaf(TileRect Tiles, int Interior);

	/// <summary>The leaf index a tile is at, found by descending the tree.</summary>
	public int LeafAt(int x, int z)
	{
		// With no cuts the map is a single leaf, stored at index 0, so every tile maps there.
		if (Nodes.Count == 0) return 0;
		int node = 0;
		while (node >= 0)
		{
			Cut cut = Nodes[node];
			// Tiles at or past the cut go front, matching the front region, whose near bound is
			// At.
			node = (cut.AcrossX ? x : z) >= cut.At ? cut.Front : cut.Back;
		}

		// A child is -leaf; leaf 0 is a placeholder, so a leaf child is always negative.
		return -node;
	}

	/// <remarks>One candidate cut: a wall of a building.</remarks>
	private readonly record struct Split(
		bool AcrossX, int At, int From, int To, int Interior, bool FarSide);

	private const int NoInterior = -1;

	/// <summary>The most walls a decomposition accepts.</summary>
	private const int MaxSplits = 128;

	/// <summary>
	/// Builds the tree from each building's four walls: <i>West</i> and <i>East</i> across
	/// <c>x</c>, <i>North</i> and <i>South</i> across <c>z</c>, with the building's interior
	/// on the far side of the East and South walls. Declaration order pairs the opposite
	/// walls.
	/// </summary>
	public static TileBsp Build(int tilesWide, int tilesHigh, IReadOnlyList<TileRect> buildings)
	{
		List<Split> splits = [];
		// A building's position in the list is its interior number, so leaves name buildings by
		// that index.
		foreach ((TileRect tiles, int interior) in buildings.Select((tiles, index) => (tiles, index)))
		{
			// A building wholly off the map adds no walls.
			if (tilesWide <= tiles.West || tiles.East < 0 || tiles.North >= tilesHigh || tiles.South < 0)
				continue;
			// West and North walls hold the interior on their front side, East and South on their
			// back side, so a building covers x from West up to but not including East.
			splits.Add(new(true, tiles.West, tiles.North, tiles.South, interior, false)); // +x
			splits.Add(new(true, tiles.East, tiles.North, tiles.South, interior, true)); // -x
			splits.Add(new(false, tiles.North, tiles.West, tiles.East, interior, false)); // +z
			splits.Add(new(false, tiles.South, tiles.West, tiles.East, interior, true)); // -z
		}

		TileRect whole = new(0, 0, tilesWide, tilesHigh);
		if (splits.Count == 0)
			return new(Array.Empty<Cut>(), [new Leaf(whole, NoInterior)]);

		// Each building adds four walls, so at most 32 buildings may lie on the map.
		if (splits.Count > MaxSplits)
			throw new ArgumentException(
				$"{splits.Count} splits: the original's region holds {MaxSplits}", nameof(buildings));

		Builder builder = new(splits);
		// The root starts outside every building and has no parent to link; it becomes node 0.
		builder.Grow(whole, [.. Enumerable.Range(0, splits.Count)], NoInterior, null);
		return new(builder.Nodes.ToArray(), builder.Leaves.ToArray());
	}

	/// <summary>State for one decomposition.</summary>
	private sealed class Builder(List<Split> splits)
	{
		public readonly List<Cut> Nodes = [];
		/// <summary>
		/// Leaf 0 is never reached by descent, so every real leaf is at least 1 and its negated
		/// child index is below zero, which ends the walk in LeafAt.
		/// </summary>
		public readonly List<Leaf> Leaves = new(1) { new(default, NoInterior) };

		/// <summary>
		/// Recurses over the <paramref name="list"/> of walls not yet cut in this
		/// <paramref name="region"/>, under the building the region already lies in;
		/// <paramref name="link"/> writes the finished child into the parent cut.
		/// </summary>
		public void Grow(TileRect region, List<int> list, int interior, Action<int>? link)
		{
			if (list.Count == 0)
			{
				Leaves.Add(new(region, interior));
				link?.Invoke(-(Leaves.Count - 1));
				return;
			}

			(int index, List<int> front, List<int> back) = FindCut(list)
				?? throw new InvalidOperationException(
					"TerBSP_CreateTree_r_: no cut divides the region (the original leaves the child unwritten)");
			Split cut = splits[index];

			TileRect frontRegion = cut.AcrossX
				? region with { West = cut.At }
				: region with { North = cut.At };
			TileRect backRegion = cut.AcrossX
				? region with { East = cut.At }
				: region with { South = cut.At };

			// The node is added before its children so its index is fixed and the root is node 0;
			// Cut is a struct, so each child is written back by replacing the list entry.
			int node = Nodes.Count;
			Nodes.Add(new(cut.AcrossX, cut.At, 0, 0));
			link?.Invoke(node);

			// The side a building's interior is on is a property of the wall, set once where
			// it is declared.
			Grow(frontRegion, front, cut.FarSide ? NoInterior : cut.Interior,
				child => Nodes[node] = Nodes[node] with { Front = child });
			Grow(backRegion, back, cut.FarSide ? cut.Interior : NoInterior,
				child => Nodes[node] = Nodes[node] with { Back = child });
		}

		/// <remarks>All walls of the decomposition, each with its building.</remarks>
		private readonly List<Split> splits = splits;

		/// <remarks>
		/// The first wall of the list that no other wall of the list straddles, and the
		/// walls on each side of it. Co-planar walls are dropped.
		/// </remarks>
		private (int Index, List<int> Front, List<int> Back)? FindCut(List<int> list)
		{
			foreach (int candidate in list)
			{
				Split candidateSplit = splits[candidate];
				List<int> front = [], back = [];
				bool accepted = true;

				foreach (int other in list)
				{
					if (other == candidate) continue;
					Split otherSplit = splits[other];

					// Walls on the same axis never cross, so they only need sorting by position.
					if (otherSplit.AcrossX == candidateSplit.AcrossX)
					{
						// Parallel walls on the same plane are dropped; others go to the side
						// they lie on.
						if (otherSplit.At == candidateSplit.At) continue;
						(otherSplit.At > candidateSplit.At ? front : back).Add(other);
						continue;
					}

					// Walls of the other axis that end at or before the cut land on one side.
					if (otherSplit.From >= candidateSplit.At) front.Add(other);
					else if (candidateSplit.At >= otherSplit.To) back.Add(other);
					else { accepted = false; break; }
				}

				if (accepted) return (candidate, front, back);
			}
			// Every wall of the list is straddled by another, and Grow throws.
			return null;
		}
	}
}
