namespace QUAVIRA.Core.Walking;

/// <summary>
/// The animation the standing walk asks for: walking and running on the ground,
/// taking off, and landing.
/// </summary>
public enum WalkAnimation
{
	/// <summary>The ground walk.</summary>
	Walk,

	/// <summary>The ground run.</summary>
	Run,

	/// <summary>Taking off.</summary>
	TakeOff,

	/// <summary>Landing.</summary>
	Landing,
}
