namespace QUAVIRA.HostApi
{
	/// <summary>
	/// One actor's ground shadow, as a run of triangles in the shared per-frame shadow buffer.
	/// </summary>
	public readonly record struct SceneShadow(SceneObjectId Owner, int FirstVertex, int VertexCount);
}
