/*
 * Holds one scene object's state as an immutable value that compares by its fields.
 */
namespace QUAVIRA.HostApi
{
	/// <summary>
	/// The last four parameters have defaults, so callers may leave them out.
	/// </summary>
	public readonly record struct SceneObject(
	SceneObjectId Id,
	SceneObjectKind Kind,
	int ModelId,
	SceneVec3 Position,
	SceneMatrix Orientation,
	int Frame,
	int Translucency,
	bool Visible,
	sbyte Light,
	sbyte PointLight,
	SceneObjectId Parent,
	int AttachPoint,
	ulong TexturePhases = 0UL,
	uint HiddenGroups = 0u,
	SceneFit Fit = default,
	bool FullyLit = false
	)
	{
	}
}
