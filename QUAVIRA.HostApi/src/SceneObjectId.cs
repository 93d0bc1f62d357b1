/*
 * Typed int id for scene objects, where any negative value means none.
 */
namespace QUAVIRA.HostApi
{
	public readonly record struct SceneObjectId(int Value)
	{
		public static SceneObjectId None => new SceneObjectId(-1);

		public bool IsNone => this.Value < 0;
	}
}
