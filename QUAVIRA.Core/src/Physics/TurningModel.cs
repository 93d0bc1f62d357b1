namespace QUAVIRA.Core.Physics;

using QUAVIRA.Core.Collision;

/// <summary>
/// A placed map model that can turn and move: it answers ray probes against a hull of
/// its <see cref="BspMover"/> and can be stopped.
/// </summary>
public sealed class TurningModel
{
	/// <remarks>The hull whose draw leaves are queried rather than simulation contents.</remarks>
	private const int VisibleHull = 0;

	private const int FirstNode = 0;
	private const int Model = 0;
	private const int InSolid = -1;
	private const int Missed = 0;
	private const int HitAtFeet = 1;
	private const int HitAtHead = 2;

	public TurningModel(string name, BspMover mover)
	{
		Name = name;
		Mover = mover;
	}

	public string Name { get; }

	public BspMover Mover { get; }

	/// <summary>Where the model is placed.</summary>
	public Vec3 Origin { get; set; }

	/// <summary>
	/// Probes the given <paramref name="hull"/> along <paramref name="direction"/> from
	/// <paramref name="point"/>, and on a miss again from the point raised by
	/// <paramref name="height"/>. On a hit the point is moved to where the ray met the
	/// plane (lowered back by <paramref name="height"/> for the second probe).
	/// </summary>
	/// <returns>
	/// <c>-1</c> when the start lies in solid, <c>0</c> on a miss, <c>1</c> for a hit of
	/// the first probe and <c>2</c> for one of the second.
	/// </returns>
	public int Hit(ref Vec3 point, Vec3 direction, float height, int hull)
	{
		Vec3 outer = point;
		// The ray runs from the point to the point plus direction.
		Vec3 inner = VectorMath.Sum(outer, direction);

		// A plane index means a hit, -1 means the start is in solid, and any other negative value
		// is a miss.
		int result = this.Mover.HitModel(
			FirstNode, hull, outer, inner, out _, null, HullStop.Solid);
		if (result == InSolid) return InSolid;

		if (result >= 0)
		{
			point = this.Mover.PlaneHit(FirstNode, this.Mover.Hull.Planes[result], outer, inner, out _);
			return HitAtFeet;
		}

		// Missed at the feet: try again raised by the height.
		outer.Y += height;
		inner = VectorMath.Sum(outer, direction);
		result = this.Mover.HitModel(
			FirstNode, hull, outer, inner, out _, null, HullStop.Solid);
		if (result == InSolid) return InSolid;
		if (result < 0) return Missed;

		point = this.Mover.PlaneHit(FirstNode, this.Mover.Hull.Planes[result], outer, inner, out _);
		// Lowering back reports the hit at the height of the original point.
		point.Y -= height;
		return HitAtHead;
	}

	/// <summary>Clears both the turning and the moving flag of the mover's model.</summary>
	public void StopTurning()
	{
		// Models entries are values, so the changed copy must be stored back.
		Mover.Models[Model] = Mover.Models[Model] with
		{
			Turns = false,
			Moves = false,
		};
	}

	/// <summary>The contents at this point in the given hull, or the drawn tree's leaf for hull 0.</summary>
	public int ContentsAt(Vec3 point, int hull)
	{
		if (hull != VisibleHull)
			return HullQueries.ContentsAt(Mover.Hull, Mover.Hull.HeadNodes[Model][hull], point);
		// The leaf index is cut to 16 bits and sign-extended before it is returned.
		return (short)HullQueries.DrawLeafAt(Mover.Hull, point);
	}
}
