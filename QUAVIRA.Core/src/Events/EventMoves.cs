/*
 * Moves creatures for event commands: a per-frame walk or turn toward a point, and a teleport with
 * a search for free space. Each public move first requires the creature to be in use and not
 * riding; TeleportToBase skips this check. It then changes position or angle and pushes the result
 * through the deed seams (ground, rotation, world move) and the translation seams (grid, mount,
 * object sync, tell). Teleport widens a square search until FindValidObjectSpace finds room, then
 * hands the spot to TeleportToBase.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>The event-placed creature moves: walk or turn toward a nav point, and teleport with a free-space
/// search. Engine ground facts sit behind IEventDeedSeams.</summary>
public sealed class EventMoves
{
	public EventMoves(EventWorld w, IEventDeedSeams seams, IBspTranslationSeams creatureMoves)
	{ _w = w; _seams = seams; _moves = creatureMoves; }

	private readonly EventWorld _w;
	private readonly IEventDeedSeams _seams;
	private readonly IBspTranslationSeams _moves;
	private const short NotRiding = -1, FloatingSpecies = 52;
	private const float StepUpReach = 128.0f * 6.0f;
	private const byte WalkingMove = 1;
	private const byte CartType = 2;
	private const int CartSound = 698;
	/// <summary>
	/// The radius grows by 128 before each try, so the search covers 256 up to 4096 in 31 rings.
	/// </summary>
	private const float FirstRadius = 128.0f;
	private const double RadiusStep = 128.0;
	private const float LastRadius = 4096.0f;

	public void MoveToNavPoint(int who, Vec3 at, float speed, bool turn)
	{
		if (!Movable(who, out Creature c)) return;
		c.PathWait = 0;
		Array.Clear(c.PathState);
		WorldObject o = _w.Objects.CreatureObjects[who];
		Vec3 direction = VectorMath.Normalized(VectorMath.Delta(o.CollisionBase, at));
		// The per-frame step is clamped to the remaining distance: a step of 8 with 5 left moves
		// 5.
		float amount = (float)((double)_w.FrameMs * speed / _w.UpdateRate);
		float distance = PartyOrders.Distance(o.CollisionBase, at);
		if (amount > distance) amount = distance;
		Vec3 before = c.Position;
		c.Position = VectorMath.Sum(c.Position, VectorMath.Scale(direction, amount));
		if ((c.AiFlags & 0x800) != 0) c.Position = _seams.Ground.AdjustBase(c.Position, 0.0f);
		if (c.Species == FloatingSpecies) c.Flags |= MoveFlags.Levitate;
		// The heading is taken from the truncated X/Z positions before and after the step.
		if (turn) _seams.Rotate(who, CreatureMotion.Heading(before.X.Chop(), before.Z.Chop(), c.Position.X.Chop(), c.Position.Z.Chop()));
		_seams.WorldMove(who, before, StepUpReach, WalkingMove);   // creature step up
		_seams.AfterPush(_w.MultiPlayer && _w.Controller);
		if (c.Mount != NotRiding) { _seams.MarkMount(c.Mount); _moves.Mount(who); }
		_moves.SyncCreatureObject(who);
		var type = c.Type;
		if (type != null && (type.KindFlags & CartType) != 0 && c.DeathState == 2)
			_seams.CartSound(who, CartSound);
		_moves.TellTranslate(who);
	}

	public void RotateToNavPoint(int who, Vec3 at)
	{
		if (!Movable(who, out Creature c)) return;
		if ((c.AiFlags & 0x800) != 0) at = _seams.Ground.AdjustBase(at, 0.0f);
		int angle = CreatureMotion.Heading(c.Position.X.Chop(), c.Position.Z.Chop(), at.X.Chop(), at.Z.Chop());
		// An unchanged angle leaves everything untouched.
		if (X87.Equal(angle, c.Angle)) return;
		_seams.Rotate(who, angle);
		if (c.Mount != NotRiding) _moves.Mount(who);
		_moves.SyncCreatureObject(who);
		_moves.TellTranslate(who);
	}

	public void Teleport(int who, int bsp, Vec3 at)
	{
		// Nothing happens unless the creature's current area equals the target bsp.
		if (!Movable(who, out Creature c) || _seams.Areas.AreaAt(c.Position) != bsp) return;
		WorldObject o = _w.Objects.CreatureObjects[who];
		// The search starts above the point, raised by ModelLift.
		var origin = at with { Y = (float)((double)at.Y + o.ModelLift) };
		float radius = FirstRadius;
		bool found;
		Vec3 delta;
		do
		{
			radius = (float)(radius + RadiusStep);
			found = FindValidObjectSpace(bsp, origin, radius.Chop(), o.ModelRadius, out delta);
		} while (!found && radius < LastRadius);
		if (found) origin = VectorMath.Sum(origin, delta);
		origin = _seams.Ground.AdjustBase(origin, 0.0f);
		// After ground adjustment the spot is never below the requested Y.
		if (origin.Y.Below(at.Y)) origin = origin with { Y = at.Y };
		TeleportToBase(who, origin);
	}

	/// <summary>MoveCreatureToBase.</summary>
	public void TeleportToBase(int who, Vec3 at)
	{
		Creature c = _w.Creatures[who];
		c.PathCost = 0;
		c.PathWait = 0;
		Array.Clear(c.PathState);
		// Leaving the grid before the position changes and entering after it keeps the grid entry
		// at the new spot.
		_moves.LeaveGrid(who);
		c.Position = at;
		_moves.EnterGrid(who);
		_moves.PlaceCollisionBase(who);
		_moves.SyncCreatureObject(who);
		if (c.Mount != NotRiding) _moves.Mount(who);
		c.WalkGoal = c.Position;
		c.PathCost = 0;
		if (who == _w.CameraMan) _moves.ResetSky();
		_moves.TellTranslate(who);
	}

	/// <summary>FindValidObjectSpace: radius search over the nine offsets.</summary>
	public bool FindValidObjectSpace(int bsp, Vec3 at, int radius, float modelRadius, out Vec3 offset)
	{
		offset = default;
		// The nine offsets run z-major with 0 first, so the unshifted column and row are tried
		// first. On failure, offset holds the last one tried.
		foreach (float z in Steps)
		foreach (float x in Steps)
		{
			offset = new Vec3(radius * x, 0.0f, radius * z);
			if (_seams.ObjectSpaceOk(VectorMath.Sum(at, offset), modelRadius, bsp)) return true;
		}
		return false;
	}

	/// <summary>
	/// A new array is built on each access.
	/// </summary>
	private static ReadOnlySpan<float> Steps => new float[] { 0, 1, -1 };

	private bool Movable(int who, out Creature c)
	{
		c = null!;
		if (who < 0) return false;                           // no creature
		c = _w.Creatures[who];
		return c.InUse != 0 && c.Riding == NotRiding;
	}
}
