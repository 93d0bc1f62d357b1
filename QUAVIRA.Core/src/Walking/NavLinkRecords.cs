/*
 * Records linking a room point to an open point, or two rooms' points.
 */
namespace QUAVIRA.Core.Walking
{
	public readonly record struct OpenLink(short RoomPoint, short OpenPoint, short Room);

	public readonly record struct RoomLink(short PointA, short PointB, short RoomA, short RoomB);
}
