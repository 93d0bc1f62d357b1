/*
 * Reads a level segment's event data from a byte buffer into a SegmentEvents value. A 25-word
 * header gives an offset and count for each record table, and Block seeks to each offset and
 * builds that many records with a per-table reader delegate. The spoke area at the offset in
 * header word 12 is read in one fixed sequence. It ends with the event queue, whose records follow
 * directly and are read by walking the link table. Every read goes through one ByteReader, so each
 * table read either seeks first or relies on the position left by the read before it.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Saves;
/// <summary>Structurally checked level event tables and event queue.</summary>
public static class SegmentEventsReader
{
	/// <summary>
	/// Word constants are indexes into the header array, so each names a 4-byte slot; word 14, for
	/// example, sits at byte 56 of the file. The byte constants are lengths of spans that are
	/// copied raw.
	/// </summary>
	private const int HeaderWords = 25, SwitchPropOffsetWord = 0, SwitchPropCountWord = 1, TrapPropOffsetWord = 2, TrapPropCountWord = 3, EntityOffsetWord = 4, EntityCountWord = 5, SpokeDataWord = 12, TriggerOffsetWord = 14, TriggerCountWord = 15, BoundOffsetWord = 16, BoundCountWord = 17, SpecialOffsetWord = 18, SpecialCountWord = 19, SwitchOffsetWord = 20, SwitchCountWord = 21, TrapOffsetWord = 22, TrapCountWord = 23, TriggerDataWords = 32, TrapRunTimeBytes = 6, OccupiedBytes = 64, WorldItemBytes = 2048, GenEncounterBytes = 40, FaunaBytes = 20, ConjureSlotBytes = 20, ConjureTimeBytes = 40, ConjureTurnBytes = 40, QueueSlots = 128, QueueRecordBytes = 28, HiddenGroups = 4;
	public static SegmentEvents Parse(ReadOnlyMemory<byte> file)
	{
		var r = new ByteReader(file, "level segment events");
		var header = new int[HeaderWords];
		for (int i = 0; i < header.Length; i++) header[i] = r.ReadInt32();
		// Each table seeks to its own offset, so the order of the tables in the file does not
		// matter. Record sizes follow from the delegates: a trigger is 4 + 2 + 3 + 128 = 137
		// bytes, a bound area and a special 9, a switch 10 and a trap 24.
		var triggers = Block(r, header[TriggerOffsetWord], header[TriggerCountWord],
			() => new SavedTrigger(r.ReadInt32(), r.ReadInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte(), Ints(r, TriggerDataWords)));
		var bounds = Block(r, header[BoundOffsetWord], header[BoundCountWord],
			() => new SavedBoundArea(r.ReadInt32(), r.ReadInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte()));
		var specials = Block(r, header[SpecialOffsetWord], header[SpecialCountWord],
			() => new SavedSpecial(r.ReadInt32(), r.ReadInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte()));
		var switches = Block(r, header[SwitchOffsetWord], header[SwitchCountWord],
			() => new SavedSwitch(r.ReadInt32(), r.ReadInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()));
		var traps = Block(r, header[TrapOffsetWord], header[TrapCountWord],
			() => new SavedTrap(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt16(), r.ReadInt16(), r.ReadInt16(), r.ReadBytes(TrapRunTimeBytes)));
		// The spoke area's first word is skipped here because SegmentReader reads it separately.
		// The fixed fields after it take 2292 bytes before the queue head word. With the head, the
		// tail and two 128-entry short link tables, the queue records start 2812 bytes past the
		// spoke offset.
		r.Seek(header[SpokeDataWord]);
		r.Skip(4);
		var occupied = r.ReadBytes(OccupiedBytes);
		var world = r.ReadBytes(WorldItemBytes + 4);
		int encounterIndex = r.ReadInt32();
		// Each index word comes before its table: 20 shorts (40 bytes) for encounters, then 10
		// shorts each for fauna and conjured, then two 10-int tables for conjure time and turn.
		var encounters = Shorts(r, 20);
		int faunaIndex = r.ReadInt32();
		var fauna = Shorts(r, 10);
		int conjureIndex = r.ReadInt32();
		var conjured = Shorts(r, 10);
		var conjureTime = Ints(r, 10);
		var conjureTurn = Ints(r, 10);
		var slots = new SavedSpokeSlots(encounterIndex, encounters, faunaIndex, fauna, conjureIndex, conjured, conjureTime, conjureTurn);
		// The walk below uses only the head and queueNext; the tail and the previous links go into
		// the result as read.
		int queueHead = r.ReadInt32();
		int queueTail = r.ReadInt32();
		var queuePrevious = Shorts(r, QueueSlots);
		var queueNext = Shorts(r, QueueSlots);
		var queue = new List<SavedQueuedEvent>();
		// The walk starts at queueHead and follows queueNext links until -1. The cap of 128 ends it
		// if the links loop. Records are read one after another in walk order, 36 bytes each, not
		// by slot position.
		for (int slot = queueHead; slot != -1 && queue.Count < QueueSlots; slot = queueNext[slot])
		{
			// Checked here because the loop update indexes queueNext with this slot.
			if (slot < 0 || slot >= QueueSlots) throw r.Fail($"queued event slot {slot}");
			int delay = r.ReadInt32();
			queue.Add(new SavedQueuedEvent(delay, r.ReadBytes(QueueRecordBytes), r.ReadInt32()));
		}
		// These three tables have no leading word to skip and seek on their own, so reading them
		// after the queue does not disturb it. An entity record is 20 bytes, a switch prop 12 and
		// a trap prop 10.
		var entities = Block(r, header[EntityOffsetWord], header[EntityCountWord],
			() => new SavedEntity(r.ReadInt32(), r.ReadInt32(), r.ReadSingle(), r.ReadInt32(), r.ReadInt32()), counted : false);
		var switchProps = Block(r, header[SwitchPropOffsetWord], header[SwitchPropCountWord],
			() => new SavedSwitchProp(r.ReadInt32(), r.ReadInt16(), r.ReadInt16(), r.ReadBytes(4)), counted : false);
		var trapProps = Block(r, header[TrapPropOffsetWord], header[TrapPropCountWord],
			() => new SavedTrapProp(r.ReadInt32(), r.ReadInt16(), r.ReadInt32()), counted : false);
		return new SegmentEvents(triggers, bounds, specials, switches, traps,
			occupied, queueHead, queueTail, queuePrevious, queueNext, queue, entities, switchProps, trapProps) { Slots = slots, WorldItems = world };
	}
	/// <summary>
	/// A count of 0 returns at once without seeking, so that table's offset is never used and the
	/// reader stays where the previous read ended. With counted true, a 4-byte word ahead of the
	/// records is skipped. Block moves forward only through what the delegate reads, so each call
	/// must consume exactly one whole record.
	/// </summary>
	private static T[] Block<T>(ByteReader r, int offset, int records, Func<T> read, bool counted = true)
	{
		if (records < 0) throw r.Fail($"record count {records}");
		if (records == 0) return Array.Empty<T>();
		r.Seek(offset);
		if (counted) r.Skip(4);
		var result = new List<T>();
		for (int i = 0; i < records; i++) result.Add(read());
		return result.ToArray();
	}
	/// <summary>
	/// The counts passed here come only from the constants and literals above, so these reads have
	/// fixed lengths: 4n and 2n bytes.
	/// </summary>
	private static int[] Ints(ByteReader r, int n) { var result = new int[n]; for (int i = 0; i < n; i++) result[i] = r.ReadInt32(); return result; }
	private static short[] Shorts(ByteReader r, int n) { var result = new short[n]; for (int i = 0; i < n; i++) result[i] = r.ReadInt16(); return result; }
}
