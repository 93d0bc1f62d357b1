namespace QUAVIRA.HostApi
{
	/// <summary>
	/// One vertex of a ground shadow: a world position, and where it lands in the silhouette texture.
	/// </summary>
	public readonly record struct SceneShadowVertex(SceneVec3 Position, float U, float V);
}
