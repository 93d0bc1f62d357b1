/*
 * Tests whether a straight segment is blocked by the solid parts of an area's placed models, and
 * clips a segment to a rectangle of tiles. CanSeeOpen moves both points into BSP space and skips
 * models whose world box misses the padded box around the segment. It then walks each remaining
 * model's collision tree with the segment converted into that model's space. ClipToBounds builds
 * four vertical planes from the tile rectangle and pulls the outside point back to where the
 * segment leaves them.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Walking
{
	public static class InteriorSight
	{
		private const double SplitThickness = 0.001;
		private const double BoundThickness = 0.0001;
		private const float BoundPadMin = -8.0f;
		private const float BoundPadMax = 8.0f;
		/// <summary>
		/// These start an empty range, so the first value compared replaces both ends.
		/// </summary>
		private const float EmptyBoundMin = 100000.0f;
		private const float EmptyBoundMax = -100000.0f;
		private const int PlaneCount = 4;

		private readonly record struct Bounds(Vec3 Mins, Vec3 Maxs);

		public static bool CanSeeOpen(BspArea area, Vec3 from, Vec3 to)
		{
			Vec3 inFrom = area.ToBsp(from);
			Vec3 inTo = area.ToBsp(to);
			var bounds = SegmentBounds(inFrom, inTo);
			PlacedModel[] models = area.Mover.Models;
			for (int i = 0; i < models.Length; i++)
			{
				if (!ModelInBounds(models[i], bounds))
					continue;
				// One blocking model is enough to deny sight, and later models are not checked.
				if (ModelBlocks(area.Mover, i, inFrom, inTo))
					return false;
			}
			return true;
		}

		private static Bounds SegmentBounds(Vec3 from, Vec3 to)
		{
			(float minX, float maxX) = PaddedRange(from.X, to.X);
			(float minY, float maxY) = PaddedRange(from.Y, to.Y);
			(float minZ, float maxZ) = PaddedRange(from.Z, to.Z);
			return new Bounds(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
		}

		private static bool ModelInBounds(PlacedModel model, Bounds bounds)
		{
			return Reaches(model.Mins.X + model.Origin.X, model.Maxs.X + model.Origin.X, bounds.Mins.X, bounds.Maxs.X) &&
				Reaches(model.Mins.Y + model.Origin.Y, model.Maxs.Y + model.Origin.Y, bounds.Mins.Y, bounds.Maxs.Y) &&
				Reaches(model.Mins.Z + model.Origin.Z, model.Maxs.Z + model.Origin.Z, bounds.Mins.Z, bounds.Maxs.Z);
		}

		private static bool Reaches(float min, float max, float boundMin, float boundMax)
		{
			// Inclusive overlap on one axis, so ranges whose ends only touch still count as
			// reaching.
			return X87.AboveOrEqual(max, boundMin) && X87.BelowOrEqual(min, boundMax);
		}

		private static bool ModelBlocks(BspMover mover, int model, Vec3 from, Vec3 to)
		{
			PlacedModel placed = mover.Models[model];
			// Only the first head node listed for this model in the hull is walked.
			short headNode = (short)mover.Hull.HeadNodes[model][0];
			return HitsSolid(mover.Hull, headNode, BspMover.ToModelSpace(placed, from), BspMover.ToModelSpace(placed, to));
		}

		private static bool HitsSolid(CollisionHull hull, short node, Vec3 start, Vec3 end)
		{
			// A negative node is a leaf stored as its bitwise complement, so -1 reads leaf 0.
			if (node < 0)
				return hull.LeafContents[~node] == CollisionHull.Solid;
			HullNode split = hull.DrawNodes[node];
			switch (HullQueries.SplitForSight(start, end, hull.Planes[split.Plane], out Vec3 mid, SplitThickness))
			{
				case SegmentSplit.InFront:
					return HitsSolid(hull, split.Front, start, end);
				case SegmentSplit.Behind:
					return HitsSolid(hull, split.Back, start, end);
				case SegmentSplit.CrossesFromFront:
					// When the segment crosses, the half on the start side is tested first, and
					// the far half only if that one is clear.
					return HitsSolid(hull, split.Front, start, mid) || HitsSolid(hull, split.Back, mid, end);
				default:
					return HitsSolid(hull, split.Back, start, mid) || HitsSolid(hull, split.Front, mid, end);
			}
		}

		public static Vec3 ClipToBounds(TileRect tiles, Vec3 inside, Vec3 outside)
		{
			HullPlane[] planes =
			[
				new HullPlane(new Vec3(-1.0f, 0.0f, 0.0f), -(tiles.West << 10)),
				new HullPlane(new Vec3(0.0f, 0.0f, -1.0f), -(tiles.North << 10)),
				new HullPlane(new Vec3(1.0f, 0.0f, 0.0f), tiles.East << 10),
				new HullPlane(new Vec3(0.0f, 0.0f, 1.0f), tiles.South << 10),
			];
			// Clips only when the inside point is strictly within all four planes and the outside
			// point is reported past one; otherwise outside comes back unchanged.
			if (BoundSide(inside, planes) != 0 || BoundSide(outside, planes) != 1)
				return outside;
			Vec3 mid = Cut(inside, outside, planes, out bool changed);
			return changed ? mid : outside;
		}

		private static int BoundSide(Vec3 point, HullPlane[] planes)
		{
			// Returns at the first plane that gives a verdict: 1 when past it by more than the
			// thickness, 2 when within the thickness; 0 only when every plane leaves the point
			// below -BoundThickness.
			for (int i = 0; i < PlaneCount; i++)
			{
				double dist = VectorMath.PlaneSide(point, planes[i]);
				if (X87.Above(dist, BoundThickness))
					return 1;
				if (X87.Above(dist, -BoundThickness))
					return 2;
			}
			return 0;
		}

		private static Vec3 Cut(Vec3 inside, Vec3 outside, HullPlane[] planes, out bool changed)
		{
			// Each plane the segment from inside crosses moves the end back to the crossing, so
			// the result stays within every plane crossed.
			Vec3 current = outside;
			changed = false;
			for (int i = 0; i < PlaneCount; i++)
			{
				SegmentSplit split = HullQueries.Split(inside, current, planes[i], out Vec3 mid, BoundThickness);
				if (split is SegmentSplit.CrossesFromFront or SegmentSplit.CrossesFromBehind)
				{
					current = mid;
					changed = true;
				}
			}
			return current;
		}

		internal static (float Min, float Max) PaddedRange(float a, float b)
		{
			float lo = EmptyBoundMin;
			float hi = EmptyBoundMax;
			if (X87.Below(a, lo))
				lo = a;
			if (X87.Above(a, hi))
				hi = a;
			if (X87.Below(b, lo))
				lo = b;
			if (X87.Above(b, hi))
				hi = b;
			// Example: a = 10 and b = 30 give (2, 38), the segment's span widened by 8 on each
			// side.
			return (lo + BoundPadMin, hi + BoundPadMax);
		}
	}
}
