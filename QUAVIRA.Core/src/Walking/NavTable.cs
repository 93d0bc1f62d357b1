/*
 * Walking graph data: nodes with position, radius, flags, six fixed link slots and cost, estimate,
 * parent and next fields, grouped into a terrain table, int-keyed area tables and links.
 */
namespace QUAVIRA.Core.Walking
{
	public sealed class NavNode
	{
		public const int LinkCount = 6;

		public Vec3 Position;
		public float Radius;
		public NavFlags Flags;
		public float Cost;
		public float Estimate;
		public ushort Parent;
		public ushort Next;
		public readonly ushort[] Links = new ushort[LinkCount];
	}

	public sealed record NavTable(NavNode[] Nodes)
	{
		public int Count { get { return Nodes.Length; } }
	}

	public sealed class NavTables
	{
		public NavTable Terrain;
		public System.Collections.Generic.Dictionary<int, NavTable> Areas { get; } = [];
		public NavLinks Links { get; set; } = new NavLinks();
	}
}
