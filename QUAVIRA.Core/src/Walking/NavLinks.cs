using System.Collections.Generic;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// The transfer-area wanderer search's tables.
/// </summary>
public sealed class NavLinks
{
    private const int Rooms = 17;

    /// <summary>
    /// The next-room table, indexed by spoke, starting room and target room.
    /// </summary>
    public sbyte[] Next { get; set; } = [];

    /// <summary>The open doors that link two transfer areas.</summary>
    public IReadOnlyList<OpenLink> ToOpen { get; set; } = [];

    /// <summary>
    /// The links that join rooms, each entry carrying the spoke whose set it belongs to.
    /// </summary>
    public IReadOnlyList<RoomLink> BetweenRooms { get; set; } = [];

    /// <summary>
    /// The next room on the route from one room to another on a spoke's tree.
    /// </summary>
    public int NextRoom(int spoke, int from, int towards)
    {
        // Each spoke owns a 17 by 17 block, so rooms must stay below 17: spoke 1, from 2, towards
        // 3 reads index 289 + 34 + 3 = 326.
        return Next[spoke * (Rooms * Rooms) + from * Rooms + towards];
    }
}
