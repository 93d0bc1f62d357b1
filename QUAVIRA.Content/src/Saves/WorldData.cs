namespace QUAVIRA.Content.Saves;

using System.Buffers.Binary;
using QUAVIRA.Core;
using QUAVIRA.Core.Fight;

/// <summary>
/// The savegame world block's simulated-state layout. Definitions live with the consumers they
/// concern; the save shell stores the bytes. Offsets are the Delphi save record's, and so are
/// the portal data's words and address arithmetic.
/// </summary>
public static class WorldData
{
    /// <summary>The block's size: clock, stop time, NPC statuses, mind bits, portal arrays.</summary>
    public const int Bytes = 5416;

    /// <summary>Each NPC's status word, indexed by destination: 0 arrived, 1 travelling
    /// (written by wnstatus).</summary>
    public const int NpcStatusAt = 8;
    /// <summary>
    /// 160 two-byte words make 320 bytes, so the statuses end at 328, where MindBitsAt begins.
    /// </summary>
    public const int NpcStatusBytes = MindWords * sizeof(short);

    /// <summary>The party's think-once decisions, one flag bit each.</summary>
    public const int MindBitsAt = 328;
    /// <summary>
    /// 160 four-byte words (640 bytes) run from 328 to 968, where StatesAt begins.
    /// </summary>
    public const int MindWords = 160;

    /// <summary>The 4096 story flags (fstate).</summary>
    public const int StatesAt = 968;
    /// <summary>
    /// 968 + 4096 = 5064, where the portal set begins.
    /// </summary>
    public const int StateBytes = 4096;

    /// <summary>The portal set: 16 individually placed PORTALs (pixie doves), 16 bases to flag
    /// them up at, the 6 homes and 6 home-return levels (GKfightstuff).</summary>
    public const int PortalsAt = 5064;
    /// <summary>
    /// 16*4 + 16*12 + 6*4 + 6*12 = 352 bytes, and 5064 + 352 = 5416, the block's end.
    /// </summary>
    public const int PortalBytes = 16 * 4 + 16 * PlaceBytes + 6 * 4 + 6 * PlaceBytes;

    /// <summary>The fresh save's only NPC fact: Glock3's save address.</summary>
    private const int NewWorldNpc = 2;
    private const int PortalLevels = 16;
    private const int PortalMembers = 6;
    private const int PlaceBytes = 3 * sizeof(float);

    /// <summary>The portal flag words, first in the portal set.</summary>
    private const int FlagsAt = 0;
    /// <summary>
    /// The bases follow the 16 flag words: 16*4 = 64.
    /// </summary>
    private const int BasesAt = 64;
    /// <summary>
    /// 64 + 16*12 = 256.
    /// </summary>
    private const int HomeReturnsAt = 256;
    /// <summary>
    /// 256 + 6*4 = 280. The homes' 6*12 bytes then end the set at 352.
    /// </summary>
    private const int HomesAt = 280;

    /// <summary>A fresh save's world block: the new-world defaults and Glock3. Everything else
    /// is zero until play assigns it.</summary>
    public static byte[] New()
    {
        var bytes = new byte[Bytes];
        // Offset 12 is status word 2 (8 + 2*2).
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan()[12..], NewWorldNpc);
        return bytes;
    }

    /// <summary>
    /// The clock is the block's first word, so the span must start at the block itself, not at an
    /// offset into it.
    /// </summary>
    public static uint Clock(ReadOnlySpan<byte> world) =>
        BinaryPrimitives.ReadUInt32LittleEndian(world);

    /// <summary>A block's portal state, at an optional offset; all zero in a pre-portal save.</summary>
    public static PortalState Portals(ReadOnlySpan<byte> bytes, int at = 0) =>
        PortalsIn(bytes[(at + PortalsAt)..]);

    /// <summary>The portal set by its own words, at its own offset: the pre-simulation files
    /// carried it in a window file of 4624 bytes.</summary>
    public static PortalState PortalsIn(ReadOnlySpan<byte> portals)
    {
        // The lambdas below cannot capture a ReadOnlySpan, so the bytes are copied first. The span
        // must hold all 352 bytes, or a read throws.
        var bytes = portals.ToArray();
        var levels = Enumerable.Range(0, PortalLevels);
        var members = Enumerable.Range(0, PortalMembers);
        return new PortalState(
            levels.Select(i => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(i * 4))).ToList(),
            levels.Select(i => Place(bytes.AsSpan(BasesAt + i * PlaceBytes))).ToList(),
            members.Select(i => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(HomeReturnsAt + i * 4))).ToList(),
            members.Select(i => Place(bytes.AsSpan(HomesAt + i * PlaceBytes))).ToList());
    }

    private static Vec3 Place(ReadOnlySpan<byte> bytes) => new(
        BinaryPrimitives.ReadSingleLittleEndian(bytes),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[8..]));

    private static void PutPlace(Span<byte> bytes, Vec3 place)
    {
        BinaryPrimitives.WriteSingleLittleEndian(bytes, place.X);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[4..], place.Y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes[8..], place.Z);
    }

    // Whole-block values only: the paused replay columns are their own reads.
    public static byte[] States(ReadOnlySpan<byte> world) => world.Slice(StatesAt, StateBytes).ToArray();

    /// <summary>Each NPC's status word, indexed by destination (0 arrived, 1 travelling; MAIN.INC's ms).</summary>
    public static short[] NpcStatus(ReadOnlySpan<byte> world, int at = 0)
    {
        // This reads 160 words from at + 8, so world must hold at least at + 328 bytes.
        var statuses = new short[MindWords];
        for (var i = 0; i < statuses.Length; i++) statuses[i] = BinaryPrimitives.ReadInt16LittleEndian(world[(at + NpcStatusAt + i * 2)..]);
        return statuses;
    }
    public static uint[] MindBits(ReadOnlySpan<byte> world)
    {
        var bits = new uint[MindWords];
        // Unlike NpcStatus, this takes no offset and always reads from the block's start.
        for (var i = 0; i < MindWords; i++) bits[i] = BinaryPrimitives.ReadUInt32LittleEndian(world[(MindBitsAt + i * 4)..]);
        return bits;
    }

    /// <summary>Save writes: clock, stop time (clock+4), NPC statuses (8), mind bits (328), states
    /// (968). Absent when the state is not captured.</summary>
    public static void Write(byte[] bytes, int at, uint clock, IReadOnlyList<uint>? mindBits, IReadOnlyList<byte>? states,
        PortalState? portals = null, int? stopTime = null, IReadOnlyList<short>? npcStatus = null)
    {
        // Each region is written only when it is given, and the regions don't overlap, so the
        // order of these steps doesn't matter. A list longer than 160 is cut at 160, and a shorter
        // one leaves the remaining words as they were.
        for (var i = 0; npcStatus is not null && i < npcStatus.Count && i < MindWords; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(at + NpcStatusAt + i * 2), npcStatus[i]);
        if (stopTime is int t) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(at + 4), t);
        if (portals is not null)
        {
            var span = bytes.AsSpan(at + PortalsAt);
            // portals must supply at least 16 flags and bases and 6 home-returns and homes, or
            // indexing throws.
            for (var level = 0; level < PortalLevels; level++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span[(level * 4)..], portals.Flag[level]);
                PutPlace(span[(BasesAt + level * PlaceBytes)..], portals.Base[level]);
            }
            for (var member = 0; member < PortalMembers; member++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span[(HomeReturnsAt + member * 4)..], portals.HomeReturn[member]);
                PutPlace(span[(HomesAt + member * PlaceBytes)..], portals.Home[member]);
            }
        }
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at), clock);
        for (var i = 0; mindBits is not null && i < mindBits.Count && i < MindWords; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at + MindBitsAt + i * 4), mindBits[i]);
        // A states list of any length other than 4096 is skipped entirely, which leaves the old
        // flags in place.
        if (states is not null && states.Count == StateBytes) states.ToArray().CopyTo(bytes, at + StatesAt);
    }
}
