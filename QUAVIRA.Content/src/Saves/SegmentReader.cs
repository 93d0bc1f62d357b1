/*
 * Parses a level segment file into a LevelSegment. A 25-word header supplies offsets and counts,
 * and separate helpers decode the object block, the creature block with its hold table, the NPC
 * block and the message queue. The event tables are handed to SegmentEventsReader along with the
 * whole buffer. All helpers share one ByteReader and move it by seeking, and several regions are
 * read twice, once decoded and once as raw bytes or words kept in the Unread records. Creature and
 * NPC records vary in length, so each must be read field by field to find where the next one
 * begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Content.Saves;

public static class SegmentReader
{
	/// <summary>
	/// Word constants index the header. Byte and count constants fix table and field sizes, so
	/// changing any of them shifts every later field of its record.
	/// </summary>
	private const int HeaderWords = 25, ObjectOffsetWord = 6, ObjectCountWord = 7, NpcOffsetWord = 8, NpcCountWord = 9, MonsterOffsetWord = 10, MonsterCountWord = 11, SpokeDataWord = 12, MessageQueueWord = 24, MessageIdBytes = 1024, MessageTables = 7, MessageTableBytes = 516, BspObjectFirstWords = 16, ObjectTagWords = 5360, ObjectExtensionBytes = 168, HoldSlots = 32, AttachSlots = 28, AttachExtensionBytes = 168, ManRecordBytes = 302, MountRecordBytes = 18, EquipmentWords = 5, InventoryWords = 4, ActiveNpcTableBytes = 512, StockEntries = 8, ScriptFlags = 32, Handlers = 16, UnknownBlockBytes = 224, MostActs = 16, MostWaits = 16, WaitEntryBytes = 18;
	/// <summary>
	/// An object counts as a prop only when its kind byte is 80. Bit value 2 in a turning record's
	/// flags adds ship motion data.
	/// </summary>
	private const byte PropKind = 80; private const uint TurningShip = 2;
	private const int PartyMembers = 6;
	public static LevelSegment Parse(ReadOnlyMemory<byte> file)
	{
		var r = new ByteReader(file, "level segment");
		var header = new int[HeaderWords];
		for (int i = 0; i < header.Length; i++)
			header[i] = r.ReadInt32();
		var (totalObjects, bspObjectCount, objects, bspFirst, objectTags) =
			Objects(r, header[ObjectOffsetWord], header[ObjectCountWord]);
		// The object block's third word, which Objects skips, is read here by seeking back to
		// offset + 8.
		int extensionBytes = At(r, header[ObjectOffsetWord] + 8).ReadInt32();
		var (holdObject, holdHoldTriggers, creatures, holdCreatures, holdRadii) =
			Creatures(r, header[MonsterOffsetWord], header[MonsterCountWord]);
		var npcs = Npcs(r, header[NpcOffsetWord], header[NpcCountWord]);
		// The NPC block starts with one word and 512 bytes, and Npcs skips all 516 of them. This
		// call reads those 512 bytes after the first word as 128 ints.
		int[] npcUnread292 = Words(At(r, header[NpcOffsetWord] + 4), ActiveNpcTableBytes / 4);
		// Both calls start at the message queue offset. MessageQueue copies the whole region as
		// raw bytes, and At then seeks back so that MessageIds can decode the same region.
		var queueBytes = MessageQueue(At(r, header[MessageQueueWord]));
		var messageIds = MessageIds(At(r, header[MessageQueueWord]));
		// Only the spoke area's first word is taken here; SegmentEventsReader skips that word and
		// reads the rest.
		int spokeBytes = At(r, header[SpokeDataWord]).ReadInt32();
		// SegmentEventsReader.Parse gets the full buffer and builds its own reader, so its reads
		// do not move the shared reader.
		return new LevelSegment(totalObjects, bspObjectCount, objects, holdObject,
			holdHoldTriggers, creatures, npcs) {
			BspObjectFirst = bspFirst,
			ObjectTags = objectTags,
			Events = SegmentEventsReader.Parse(file),
			MessageIds = messageIds,
			Unread = new SegmentBytes(extensionBytes, holdCreatures, holdRadii,
				npcUnread292, queueBytes, spokeBytes),
		};
	}

	/// <summary>
	/// The block header holds the BSP count, the total, a skipped word, a 16-word first table and a
	/// 5360-word tag table, 21,516 bytes in all. It is read before the negative-count check. The
	/// loop count comes from the segment header, not from the total word. Each record is 42 bytes,
	/// or 210 when the word after its flag byte is non-zero and a 168-byte extension follows.
	/// </summary>
	private static (int TotalCount, int BspCount, SegmentObject[] Objects, int[] FirstTable, int[] TagTable) Objects(
		ByteReader r, int offset, int records)
	{
		r.Seek(offset);
		int bspCount = r.ReadInt32();
		int total = r.ReadInt32();
		r.Skip(4);
		var firstTable = Words(r, BspObjectFirstWords);
		var tagTable = Words(r, ObjectTagWords);
		if (records < 0) throw r.Fail($"object count {records}");
		var result = new List<SegmentObject>();
		for (int i = 0; i < records; i++)
		{
			int stype = r.ReadInt32();
			int shape = r.ReadInt32();
			byte kind = r.ReadByte();
			var pos = Vector(r);
			var ori = Vector(r);
			int rtype = r.ReadInt32();
			byte flag = r.ReadByte();
			int object44 = r.ReadInt32();
			byte[] extension = object44 != 0 ? r.ReadBytes(ObjectExtensionBytes) : Array.Empty<byte>();
			result.Add(new SegmentObject(stype, shape, kind == PropKind, pos, ori, rtype, flag)
			{
				Extension = (object44, extension),
			});
		}
		return (total, bspCount, result.ToArray(), firstTable, tagTable);
	}

	private static int[] Words(ByteReader r, int n)
	{
		var result = new int[n];
		for (int i = 0; i < n; i++) result[i] = r.ReadInt32();
		return result;
	}

	/// <summary>
	/// The first word is a hold count, followed by 32 creature words and 32 radii that are always
	/// read in full. Only the first count entries, clamped to 0..32, become HoldTrigger values: a
	/// count of 40 gives 32 and a count of -1 gives none. The word after the radii is returned as
	/// HoldObject, and the full arrays go to SegmentBytes.
	/// </summary>
	private static (int HoldObject, HoldTrigger[] Holds, SegmentCreature[] Creatures, int[] HoldCreatures, float[] HoldRadii) Creatures(
		ByteReader r, int offset, int records)
	{
		r.Seek(offset);
		int hold = r.ReadInt32();
		int[] holdCreatures = new int[HoldSlots];
		float[] holdRadii = new float[HoldSlots];
		for (int i = 0; i < HoldSlots; i++) holdCreatures[i] = r.ReadInt32();
		for (int i = 0; i < HoldSlots; i++) holdRadii[i] = r.ReadSingle();
		var holds = Enumerable.Range(0, Math.Clamp(hold, 0, HoldSlots))
			.Select(i => new HoldTrigger(holdCreatures[i], holdRadii[i])).ToArray();
		int indirect = r.ReadInt32();
		if (records < 0) throw r.Fail($"creature count {records}");
		var creatures = new List<SegmentCreature>();
		for (int i = 0; i < records; i++) creatures.Add(Creature(r));
		return (indirect, holds, creatures.ToArray(), holdCreatures, holdRadii);
	}

	/// <summary>
	/// Record length varies. Each non-zero attach flag adds a 168-byte extension, so three non-zero
	/// flags read 504 bytes. A mount other than -1 adds an 18-byte mount record, and a non-zero
	/// turning word adds a turning object. Every field must be read in order so that the next
	/// creature starts at the right byte.
	/// </summary>
	private static SegmentCreature Creature(ByteReader r)
	{
		int address = r.ReadInt32();
		short stype = r.ReadInt16();
		// One byte after the stype is consumed and not kept.
		r.Skip(1);
		var position = Vector(r);
		var orientation = Vector(r);
		var attached = new short[AttachSlots];
		for (int i = 0; i < AttachSlots; i++) attached[i] = r.ReadInt16();
		byte[] flags = r.ReadBytes(AttachSlots);
		byte[] extensions = r.ReadBytes(flags.Count(f => f != 0) * AttachExtensionBytes);
		int shadow = r.ReadInt32();
		short[] equipment = Shorts(r, EquipmentWords);
		int aiFlags = r.ReadInt32();
		// All four bytes of this word are consumed, but only its low byte is kept.
		byte visible = (byte)r.ReadInt32();
		short[] inventory = Shorts(r, InventoryWords);
		var walkGoal = Vector(r);
		// The 302 bytes are kept raw for Unread and also decoded by ManRecordReader from that
		// array, which leaves this reader's position alone.
		byte[] manRecord = r.ReadBytes(ManRecordBytes);
		var man = ManRecordReader.Parse(manRecord, "segment man record");
		var lastStep = Vector(r);
		float height = r.ReadSingle();
		int walkDistance = r.ReadInt32(), lockedTarget = r.ReadInt32(), targetFlag = r.ReadInt32();
		int target = r.ReadInt32(), currentSpell = r.ReadInt32(), currentItem = r.ReadInt32(), thrownWord = r.ReadInt32();
		byte damagers = r.ReadByte();
		short riding = r.ReadInt16(), mount = r.ReadInt16();
		byte[]? mountRecord = mount != -1 ? r.ReadBytes(MountRecordBytes) : null;
		ushort moveFlags = r.ReadUInt16();
		byte physicsState = r.ReadByte();
		float fallTime = r.ReadSingle();
		var impulseDirection = Vector(r);
		float impulseSpeed = r.ReadSingle();
		var offset = Vector(r);
		int word294 = r.ReadInt32();
		bool turning = r.ReadInt32() != 0;
		var turningObj = turning ? TurningObject(r) : null;

		return new SegmentCreature(address, stype, position, orientation,
			attached, aiFlags, visible, walkGoal,
			man, lastStep, walkDistance, lockedTarget, targetFlag, target, currentSpell, currentItem,
			riding, mount, moveFlags, physicsState, fallTime,
			impulseDirection, impulseSpeed, offset, turningObj) {
			FightWords = new SegmentFightWords(equipment, inventory, thrownWord, damagers),
			Shadow = shadow,
			Height = height,
			Unread = new SegmentCreatureBytes(flags, extensions, manRecord, mountRecord, word294)
		};
	}

	/// <summary>
	/// Without the ship bit, the record is just its 4-byte flags. With it, three float-and-profile
	/// pairs of 32 bytes each and a trailing int follow, 104 bytes including the flags.
	/// </summary>
	private static SavedTurning TurningObject(ByteReader r)
	{
		uint flags = r.ReadUInt32();
		if ((flags & TurningShip) == 0)
			return new SavedTurning(flags, null);
		float h = r.ReadSingle(); var hProfile = Profile(r);
		float v = r.ReadSingle(); var vProfile = Profile(r);
		float va = r.ReadSingle(); var vaProfile = Profile(r);
		return new SavedTurning(flags, new ShipMotion(h, v, va, r.ReadInt32(), hProfile, vProfile, vaProfile));
	}

	private static MotionProfile Profile(ByteReader r) =>
		new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
			r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

	/// <summary>
	/// Measures the region by skipping the same layout that MessageIds decodes: a word, two
	/// 1024-byte id tables, a record count, then for each record a length word, that many text
	/// bytes and seven 516-byte tables. It then seeks back and copies the span. Two records with 10
	/// and 20 text bytes give 2056 + 3626 + 3636 = 9318 bytes; a count of zero or less gives 2056.
	/// </summary>
	private static byte[] MessageQueue(ByteReader r)
	{
		int start = r.Position;
		r.Skip(4 + MessageIdBytes * 2);
		int records = r.ReadInt32();
		for (int i = 0; i < records; i++)
			r.Skip(r.ReadInt32() + MessageTables * MessageTableBytes);
		int bytes = r.Position - start;
		r.Seek(start);
		return r.ReadBytes(bytes);
	}

	/// <summary>
	/// Two 256-word id tables follow the first word. With no queued records, only Queued is set.
	/// Otherwise each text is cut at its first zero byte, and TextTail keeps the last byte of the
	/// uncut text. Places always has 129 entries, one per table column, and entry p gets a text
	/// only when p is below queued: with 2 queued, entries 2 to 128 have null text and tail 0.
	/// </summary>
	private static SavedMessageIds MessageIds(ByteReader r)
	{
		var ids = new SavedMessageIds(r.ReadInt32(), Words(r, MessageIdBytes / 4), Words(r, MessageIdBytes / 4));
		int queued = r.ReadInt32();
		if (queued <= 0) return ids with { Queued = queued };
		var texts = new List<byte[]>();
		var tails = new List<byte>();
		int[][] tables = Array.Empty<int[]>();
		for (int i = 0; i < queued; i++)
		{
			int length = r.ReadInt32();
			var text = r.ReadBytes(length);
			int nul = Array.IndexOf(text, (byte)0);
			texts.Add(nul < 0 ? text : text[..nul]);
			tails.Add(text.Length > 0 ? text[^1] : (byte)0);
			tables = Enumerable.Range(0, MessageTables).Select(_ => Words(r, MessageTableBytes / 4)).ToArray();
		}
		var places = Enumerable.Range(0, MessageTableBytes / 4)
			.Select(p => new NpcMessage {
				Text = p < queued ? texts[p] : null,
				TextTail = p < queued ? tails[p] : (byte)0,
				Npc = tables[0][p], Resume = tables[1][p], Member = tables[2][p],
				Answers = tables[3][p], Line = tables[4][p], Response = tables[5][p], Id = tables[6][p],
			});
		return ids with { Queued = queued, Places = places.ToList() };
	}

	/// <summary>
	/// Seeks the shared reader and returns that same instance, so the next read continues from the
	/// new position.
	/// </summary>
	private static ByteReader At(ByteReader r, int offset)
	{
		r.Seek(offset);
		return r;
	}

	/// <summary>
	/// Skips the 516-byte table at the start of the block, which Parse reads separately, and then
	/// reads records back to back. Each record has fixed fields, a variable act list and a fixed
	/// 292-byte wait area, so a wrong length in any field shifts every later NPC.
	/// </summary>
	private static SegmentNpc[] Npcs(ByteReader r, int offset, int records)
	{
		r.Seek(offset);
		r.Skip(MessageTableBytes);
		if (records < 0) throw r.Fail($"NPC count {records}");
		var result = new List<SegmentNpc>();
		for (int i = 0; i < records; i++)
		{
			int address = r.ReadInt32();
			int creature = r.ReadInt32();
			int number = r.ReadInt32();
			int purse = r.ReadInt32();
			var stock = Shorts(r, StockEntries);
			var prices = new int[StockEntries];
			for (int j = 0; j < StockEntries; j++) prices[j] = r.ReadInt32();
			var sellList = Shorts(r, StockEntries);
			byte runState = r.ReadByte();
			// The byte is read as signed, so 255 becomes -1.
			sbyte talkingTo = (sbyte)r.ReadByte();
			byte trade = r.ReadByte();
			var flags = Shorts(r, ScriptFlags);
			var greeted = r.ReadBytes(6);
			int busyTime = r.ReadInt32();
			var busyFor = r.ReadBytes(PartyMembers);
			var wait = Enumerable.Range(0, PartyMembers).Select(_ => r.ReadInt32()).ToArray();
			int greetRange = r.ReadInt32(), byeRange = r.ReadInt32(), idleSeconds = r.ReadInt32();
			var handlers = Shorts(r, Handlers);
			int yieldMark = r.ReadInt32();
			var unknown = r.ReadBytes(UnknownBlockBytes);
			var acts = QueuedActions(r);
			// This points just past the wait count word. Waits decodes the 16 entries, and the
			// seek here reads the same 288 bytes again as raw bytes. The read ends where Waits
			// left off, so the next record still starts at the right byte.
			int waiting = r.Position + 4;
			var waits = Waits(r);
			var waitEntries = At(r, waiting).ReadBytes(MostWaits * WaitEntryBytes);
			result.Add(new SegmentNpc(creature, talkingTo, busyTime,
				greeted, busyFor, wait, greetRange) {
				ActiveSlot = address,
				Number = number,
				Purse = purse,
				Stock = stock,
				Prices = prices,
				SellList = sellList,
				RunState = runState,
				Trade = trade,
				Flags = flags,
				ByeRange = byeRange,
				IdleSeconds = idleSeconds,
				Handlers = handlers,
				YieldMark = yieldMark,
				Acts = acts,
				Waits = waits,
				Unread292 = unknown,
				WaitEntries = waitEntries
			});
		}
		return result.ToArray();
	}

	/// <summary>
	/// The count must be 0 to 16, or the read fails. Each action is five shorts and a length word,
	/// 14 bytes, plus that many extra bytes when the length is positive. A length of 0 or less
	/// stores null and reads nothing more.
	/// </summary>
	private static SegmentNpcAct[] QueuedActions(ByteReader r)
	{
		int n = r.ReadInt32();
		if (n < 0 || n > MostActs) throw r.Fail($"NPC act count {n} is not 0 to {MostActs}");
		var actions = new SegmentNpcAct[n];
		for (int i = 0; i < n; i++)
		{
			var fields = Shorts(r, 5);
			int extra = r.ReadInt32();
			actions[i] = new SegmentNpcAct(
				fields[0], fields[1], fields[2], fields[3], fields[4],
				extra > 0 ? r.ReadBytes(extra) : null);
		}
		return actions;
	}

	/// <summary>
	/// All 16 entries are read whatever the count, so the reader always moves 4 + 288 bytes. In
	/// each entry the 10 used bytes are decoded and the other 8 skipped. Only the first n are
	/// returned, so n = 3 gives three entries.
	/// </summary>
	private static SegmentNpcWait[] Waits(ByteReader r)
	{
		int n = r.ReadInt32();
		if (n < 0 || n > MostWaits) throw r.Fail($"NPC wait count {n} is not 0 to {MostWaits}");
		var result = new SegmentNpcWait[MostWaits];
		for (int i = 0; i < MostWaits; i++)
		{
			result[i] = new SegmentNpcWait(r.ReadInt16(), r.ReadInt16(), r.ReadInt16(), r.ReadInt32());
			r.Skip(WaitEntryBytes - 10);
		}
		return result[..n];
	}

	private static short[] Shorts(ByteReader r, int count)
	{
		var result = new short[count];
		for (int i = 0; i < count; i++) result[i] = r.ReadInt16();
		return result;
	}

	/// <summary>
	/// Reads three consecutive floats, 12 bytes, in the order they are passed to Vec3.
	/// </summary>
	private static Vec3 Vector(ByteReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
