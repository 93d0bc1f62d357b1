using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// What the walker reaches outside its own data: area and ground lookups, visibility
/// and navigation tests, animations, sounds, and turning.
/// </summary>
public interface IWalkSeams
{
	/// <summary>The area the point is inside.</summary>
	int AreaAt(Vec3 point);

	/// <summary>The ground test the height test consults.</summary>
	IGround Ground { get; }

	/// <summary>Wall check: can one point be seen from the other.</summary>
	bool CanSeeThrough(int area, Vec3 from, Vec3 to);

	/// <summary>Forward probe: is the way open between the two points.</summary>
	bool CanSeeOpen(int area, Vec3 from, Vec3 to);

	/// <summary>Where the line from <paramref name="from"/> to <paramref name="to"/> reaches the nearest wall.</summary>
	Vec3 ClipToBounds(int area, Vec3 from, Vec3 to);

	/// <summary>Navigation-point lookup at a position.</summary>
	int NavPointAt(int area, Vec3 point);

	/// <summary>Whether the position can be stepped into.</summary>
	bool IsOpen(int area, Vec3 point);

	/// <summary>The navigation flags found along the line between the two points.</summary>
	int StraightLineFlags(Vec3 from, Vec3 to);

	/// <summary>Whether the point is on water for the creature.</summary>
	bool IsWater(Vec3 point, int creature);

	/// <summary>The map's buildings.</summary>
	int MapBuildings { get; }

	/// <summary>Play a walk animation: walk, run, take off, landing.</summary>
	void Animate(int creature, WalkAnimation animation);

	/// <summary>Ready the creature's animation before the sequence is asked.</summary>
	void ReadyAnimation(int creature);

	/// <summary>The timing question ("How is the animation doing"): whether the sequence is done.</summary>
	bool AnimationDone(short sequence);

	/// <summary>Play the step sound of a kind.</summary>
	void Sound(int creature, int kind);

	/// <summary>Turn the creature toward a heading.</summary>
	int Turn(int creature, int heading);

	/// <summary>Make the creature face its target.</summary>
	int FaceTarget(int creature, int target);

	/// <summary>Say a follower gave up chasing a leader's path.</summary>
	void PathDropped(int creature);

	/// <summary>Advance the member's jump clock.</summary>
	void AdvanceJumpClock(int member);

	/// <summary>Let the member look around.</summary>
	void LookAround(int member);
}
