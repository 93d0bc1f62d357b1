/*
 * Holds the event bytecode image and runs the queue of long-running event records. EventCode reads
 * 16-bit words and 32-bit longs at byte offsets. EventQueue keeps up to 128 records in a pooled,
 * doubly linked list that EventMachine.Run fills and purges. EventQueueRunner.Frame walks that
 * list once per frame, stepping doors, double doors, distance moves and timers through the engine
 * seams. When a record finishes it calls EventMachine.Done, which frees the slot and resumes the
 * bytecode after the instruction. EventSoundLoads scans every trigger's code before play and loads
 * the sounds those records use.
 */
namespace QUAVIRA.Core.Events;

/// <summary>The bsp/tsp/spoke code image plus little-endian word/long reads.</summary>
public sealed class EventCode
{
	private readonly ushort[] _words;
	public EventCode(ushort[] words) => _words = words;

	/// <summary>
	/// Offsets are byte offsets and must be even; offset 6 reads word 3.
	/// </summary>
	public ushort Word(int offset) => _words[offset >> 1];
	public short Signed(int offset) => (short)_words[offset >> 1];
	/// <summary>
	/// The low word comes first, and &lt;&lt; binds tighter than |. Words 0x1234 at offset 8 and
	/// 0x0001 at offset 10 give 0x00011234.
	/// </summary>
	public int Long(int offset) => _words[offset >> 1] | _words[(offset >> 1) + 1] << 16;
	/// <summary>
	/// An instruction is laid out as a command word, an operand count at code+2, that many two-byte
	/// operands from code+4, then a long. For code 100 with 3 operands, the continuation address is
	/// read at 110.
	/// </summary>
	public int ReturnAddress(int code) => Long(code + 4 + 2 * Signed(code + 2));
}

/// <summary>
/// One pool entry: Code is the byte offset of the queued instruction, and Active marks the slot as
/// linked rather than free.
/// </summary>
public sealed class QueuedEvent
{
	public int Code;
	public short Who;
	public int Timer;
	public bool Active;
	public bool TimerStarted;
	public int[] Data = Array.Empty<int>();
}

/// <summary>A doubly linked list of queued event records over a fixed pool.</summary>
public sealed class EventQueue
{
	/// <summary>
	/// Previous and Next hold slot indexes, with None marking a list end. Head and Tail are None
	/// only when the list is empty.
	/// </summary>
	public const int Slots = 128;
	public const int None = -1;

	public QueuedEvent[] Events { get; } = Enumerable.Range(0, Slots).Select(_ => new QueuedEvent()).ToArray();
	public short[] Previous { get; } = new short[Slots];
	public short[] Next { get; } = new short[Slots];
	public int Head = None;
	public int Tail = None;

	/// <summary>Port of TSPQueue::AddQEvent: first free slot, appended at the tail; a full pool throws.</summary>
	public void Add(int code, int who, int[] data)
	{
		// A linear scan takes the lowest inactive slot, so freed low slots are reused first.
		int slot = 0;
		while (slot < Slots && Events[slot].Active) slot++;
		if (slot >= Slots) throw new InvalidOperationException("DEEP6: ERROR - MAX_QEVENTS Exceeded");
		if (Head == None) { Head = slot; Tail = slot; Previous[slot] = None; Next[slot] = None; }
		else
		{
			if (Tail == None) throw new InvalidOperationException("DEEP6: ERROR - AddQEvent (qEventTAIL==-1)");
			Next[Tail] = (short)slot;
			Previous[slot] = (short)Tail;
			Tail = slot;
			Next[slot] = None;
		}
		QueuedEvent e = Events[slot];
		e.Code = code;
		// The array is stored by reference, so words the runner writes into it are seen by whoever
		// passed it in, such as a trigger's Data.
		e.Data = data;
		e.Timer = 0;
		e.Who = (short)who;
		e.Active = true;
		e.TimerStarted = false;
	}

	/// <summary>
	/// Unlinks slot n and marks it free. The slot's own Previous and Next are not reset.
	/// </summary>
	public void Remove(int n)
	{
		// Removing the tail moves Tail back and removing the head moves Head forward. Removing the
		// only record sets both to None.
		if (Next[n] == None) Tail = Previous[n];
		if (Previous[n] == None) Head = Next[n];
		if (Previous[n] != None) Next[Previous[n]] = Next[n];
		if (Next[n] != None) Previous[Next[n]] = Previous[n];
		Events[n].Active = false;
	}

	/// <summary>PurgeKeyedObject: removes every queued door/move record keyed to the given object.</summary>
	public void Purge(int key, EventCode code)
	{
		int slot = Head;
		if (slot == None) return;
		do
		{
			// The successor is read before Remove, so the walk continues after the current slot is
			// unlinked.
			int next = Next[slot];
			if (MovesKey(slot, key, code)) Remove(slot);
			slot = next;
		} while (slot != None);
	}

	/// <summary>
	/// Returns true when no queued door, double door or distance record targets the key; an empty
	/// queue also gives true.
	/// </summary>
	public bool NoneMoves(int key, EventCode code)                                  // eventMovesObject
	{
		for (int slot = Head; slot != None; slot = Next[slot])
			if (MovesKey(slot, key, code)) return false;
		return true;
	}

	private bool MovesKey(int n, int key, EventCode code)
	{
		QueuedEvent e = Events[n];
		ushort word = code.Word(e.Code);
		if ((word & EventMachine.QueuedBit) == 0)
			throw new InvalidOperationException("DEEP6: ERROR - Non-Queue Event in Queue");
		int op = word & ~EventMachine.QueuedBit;
		// Timer records (7) never match, so Purge leaves delays queued.
		bool tracked = op is 5 or 6 or 47 or 35 or 36;
		return tracked && e.Data[code.Signed(e.Code + 4)] == key;                   // first operand is the key
	}
}

/// <summary>EventMachineProcessQueue: each frame walks a snapshot of the queue and serves the door (5/6),
/// timer (7), double door (35/36) and distance move (47) records.</summary>
public sealed class EventQueueRunner
{
	/// <summary>
	/// Keys pack bsp*100000 + entity, so key 300042 is bsp 3, entity 42.
	/// </summary>
	public const int KeysPerBsp = 100000;
	private const int Forward = 1, Back = 0, HullOfDoors = 1;
	/// <summary>
	/// These are fixed indexes into the record's data; Run zeroes both before queuing a move.
	/// </summary>
	private const int TurnedBack = 31, SoundStarted = 30;
	private const int CrusherSpoke = 2, CrusherBsp = 2, CrusherEntity = 17;

	public EventQueueRunner(EventWorld w, EventMachine machine) { _w = w; _machine = machine; }
	private readonly EventWorld _w;
	private readonly EventMachine _machine;

	public void Frame()
	{
		EventQueue q = _w.Queue;
		// The successor is taken from a copy made before any record runs. During a turn, Done
		// removes slots and the resumed code may purge or add records, which changes the live
		// Next.
		short[] snapshot = (short[])q.Next.Clone();
		int next;
		for (int n = q.Head; n != EventQueue.None; n = next)
		{
			next = snapshot[n];
			QueuedEvent e = q.Events[n];
			// An inactive record ends this frame's walk.
			if (!e.Active) next = EventQueue.None;
			else Turn(n, e);
			// If the saved successor was freed during this turn, the walk stops here and the rest
			// waits for the next frame.
			if (next != EventQueue.None && !q.Events[next].Active) next = EventQueue.None;
		}
	}

	private void Turn(int n, QueuedEvent e)
	{
		EventCode code = _w.Code;
		ushort word = code.Word(e.Code);
		if ((word & EventMachine.QueuedBit) == 0)
			throw new InvalidOperationException("DEEP6: ERROR - Non-Queue Event in Queue");
		int operands = e.Code + 4;
		switch (word & ~EventMachine.QueuedBit)
		{
			case 5: Door(n, e, operands, Forward); break;
			case 6: Door(n, e, operands, Back); break;
			case 7:
				// The delay is read once and then counts down by FrameMs. A delay of 50 with
				// FrameMs 20 goes 30, 10, then completes on the third frame.
				if (!e.TimerStarted)                                               // the first pass loads the delay
				{ e.TimerStarted = true; e.Timer = e.Data[code.Signed(operands)]; }
				if (e.Timer > _w.FrameMs) e.Timer -= _w.FrameMs;
				else _machine.Done(n, e.Code);
				break;
			case 35: DoubleDoor(n, e, operands, Forward); break;
			case 36: DoubleDoor(n, e, operands, Back); break;
			case 47: Distance(n, e, operands); break;
			default: throw new InvalidOperationException($"DEEP6: QEVENT CMD ERROR ({(short)(word & ~EventMachine.QueuedBit)})");
		}
	}

	/// <summary>EventMachineDoTheDoor: one door, one step; a blocked door turns back once and then resumes.</summary>
	private void Door(int n, QueuedEvent e, int at, int direction)
	{
		int[] data = e.Data;
		EventCode code = _w.Code;
		int key = data[code.Signed(at)];                     // door id: bsp*100000 + door
		float step = Step(data[code.Signed(at + 2)]);
		int nav = data[code.Signed(at + 4)];
		int sound = data[code.Signed(at + 6)];
		int bsp = key / KeysPerBsp, door = key % KeysPerBsp;
		// An unloaded bsp leaves the record queued untouched, so it is retried next frame.
		if (!_w.Seams.BspLoaded(bsp)) return;
		bool turned = data[TurnedBack] != 0;
		// While turned back, Forward (1) becomes Back (0) and Back becomes Forward.
		int mode = turned ? Forward - direction : direction;
		EntityMove move = _w.Seams.MoveEntity(bsp, door, step, HullOfDoors, mode);
		_w.Seams.EntitySound(bsp, door, sound, 0, n);        // PlayMovingEntitySound sound, index(n)
		if (ReachedEnd(move, mode))
		{
			nav = MarkNav(bsp, nav, mode == Back);
			_w.Seams.TellEntityMove(bsp, door, move.Position, nav, mode == Back ? 1 : 0);
			_w.Seams.EntitySound(bsp, door, sound, 1, n);
			// Reaching an end while turned back does not finish the record. It clears both flags,
			// so the next frame moves the original way again.
			if (!turned) _machine.Done(n, e.Code);
			else { data[TurnedBack] = 0; data[SoundStarted] = 0; }
		}
		else
		{
			_w.Seams.TellEntityMove(bsp, door, move.Position, 0, 0);
			// A blocked step toggles TurnedBack. The first block reverses the door, and a block
			// during the reversal restores the original direction.
			if (move.Stopped) { data[TurnedBack] = turned ? 0 : 1; data[SoundStarted] = 0; }
		}
	}

	/// <summary>EventMachineDoubleDoor: one op moves BOTH halves and completes once.</summary>
	private void DoubleDoor(int n, QueuedEvent e, int at, int direction)
	{
		int[] data = e.Data;
		EventCode code = _w.Code;
		// The second half uses only the entity part of its key, so it is always moved in the first
		// half's bsp.
		int key = data[code.Signed(at)], secondRecord = data[code.Signed(at + 2)] % KeysPerBsp;
		float step = Step(data[code.Signed(at + 4)]);
		int nav = data[code.Signed(at + 6)];
		int sound = data[code.Signed(at + 8)];
		int bsp = key / KeysPerBsp, door = key % KeysPerBsp;
		if (!_w.Seams.BspLoaded(bsp)) return;
		bool turned = data[TurnedBack] != 0;
		int mode = turned ? Forward - direction : direction;
		EntityMove first = _w.Seams.MoveEntity(bsp, door, step, HullOfDoors, mode);
		_w.Seams.EntitySound(bsp, door, sound, 0, n);
		if (ReachedEnd(first, mode))
		{
			nav = MarkNav(bsp, nav, mode == Back);
			_w.Seams.TellEntityMove(bsp, door, first.Position, nav, mode == Back ? 1 : 0);
			// The second half gets its final step only after the first reaches its end. Nav
			// marking and the end sound follow the first half alone.
			EntityMove second = _w.Seams.MoveEntity(bsp, secondRecord, step, HullOfDoors, mode);
			_w.Seams.TellEntityMove(bsp, secondRecord, second.Position, 0, 0);
			_w.Seams.EntitySound(bsp, door, sound, 1, n);
			if (!turned) _machine.Done(n, e.Code);
			else { data[TurnedBack] = 0; data[SoundStarted] = 0; }
		}
		else
		{
			_w.Seams.TellEntityMove(bsp, door, first.Position, 0, 0);
			// Both halves step each frame while neither is blocked. A block on either half toggles
			// TurnedBack, just as for a single door.
			if (!first.Stopped)
			{
				EntityMove second = _w.Seams.MoveEntity(bsp, secondRecord, step, HullOfDoors, mode);
				_w.Seams.TellEntityMove(bsp, secondRecord, second.Position, 0, 0);
				if (!second.Stopped) return;
			}
			data[TurnedBack] = turned ? 0 : 1; data[SoundStarted] = 0;
		}
	}

	/// <summary>EventMachineDoubleDoorDistance: moves one entity a step per frame until it reaches an end or has
	/// travelled the stop distance; the stored direction word alternates the next run.</summary>
	private void Distance(int n, QueuedEvent e, int at)
	{
		int[] data = e.Data;
		EventCode code = _w.Code;
		int key = data[code.Signed(at)];
		int queueBlock = data[code.Signed(at + 2)];
		float step = Step(queueBlock);
		int nav = data[code.Signed(at + 4)];
		int stopDistance = data[code.Signed(at + 6)];
		// These two are data indexes taken straight from the code. The distance counter and last
		// direction live in data at those indexes, so they persist between frames.
		int travelled = code.Signed(at + 8), wasForward = code.Signed(at + 10);
		int sound = data[code.Signed(at + 12)];
		int bsp = key / KeysPerBsp, entity = key % KeysPerBsp;
		if (!_w.Seams.BspLoaded(bsp)) return;
		int mode = data[wasForward] == 0 ? Forward : Back;
		EntityMove move = _w.Seams.MoveEntity(bsp, entity, step, HullOfDoors, mode);
		_w.Seams.EntitySound(bsp, entity, sound, 0, n);
		if (ReachedEnd(move, mode))
		{
			// Reaching the back end with this one entity in spoke 2, bsp 2 also calls CrushProps.
			if (mode == Back && _w.States.Spoke == CrusherSpoke && bsp == CrusherBsp && entity == CrusherEntity)
				_w.Seams.CrushProps();
			data[travelled] = 0;
			data[wasForward] = mode == Forward ? 1 : 0;
			nav = MarkNav(bsp, nav, mode == Back);
			_w.Seams.TellEntityMove(bsp, entity, move.Position, nav, mode == Back ? 1 : 0);
			_w.Seams.EntitySound(bsp, entity, sound, 1, n);
			_machine.Done(n, e.Code);
		}
		else
		{
			// The raw speed is added, not the scaled step. With speed 40 and stop distance 100 the
			// counter goes 40, 80, 120, finishing on the third unblocked frame.
			data[travelled] += queueBlock;                   // step accumulates on the moving tick
			if (stopDistance <= data[travelled]) { data[travelled] = 0; _machine.Done(n, e.Code); }
			else if (move.Stopped) { data[wasForward] = mode == Forward ? 1 : 0; data[SoundStarted] = 0; }
			_w.Seams.TellEntityMove(bsp, entity, move.Position, 0, 0);
		}
	}

	/// <summary>
	/// Forward ends when the sign bit of Flags is set, and Back when bit 30 is set.
	/// </summary>
	private static bool ReachedEnd(EntityMove move, int mode) => mode != Forward ? (move.Flags & 0x40000000) != 0 : move.Flags < 0;

	/// <summary>
	/// The speed is scaled by FrameMs/UpdateRate; speed 100 with FrameMs 20 and UpdateRate 1000
	/// gives a step of 2.
	/// </summary>
	private float Step(int speed) => (float)((double)speed * _w.FrameMs / _w.UpdateRate);

	private int MarkNav(int bsp, int nav, bool blocked)                                                      // MarkNavPointAs*
	{
		// A positive nav is translated to the bsp's index first. A non-positive result skips
		// marking, and that value is what TellEntityMove receives.
		if (nav > 0) nav = _w.Seams.NavPointIndex(bsp, nav);
		if (nav > 0) _w.Seams.MarkNavPoint(bsp, nav, blocked);
		return nav;
	}
}

/// <summary>Per-spoke ranges of the global state bytes.</summary>
public sealed class WorldStates
{
	public const int PerSpoke = 256;
	private readonly byte[] _states;
	public WorldStates(byte[] allSpokes, int spoke) { _states = allSpokes; Spoke = spoke; }
	public int Spoke { get; }
	/// <summary>
	/// The flat index is Spoke*256 + n; spoke 2, n 5 reads byte 517.
	/// </summary>
	public byte this[int n] { get => _states[Spoke * PerSpoke + n]; set => _states[Spoke * PerSpoke + n] = value; }
	public byte[] All => _states;
}

/// <summary>EventMachinePreload: walks every trigger's code and loads the start and end sounds of its
/// door, double door and distance move records.</summary>
public sealed class EventSoundLoads
{
	public EventSoundLoads(EventWorld w, EventSoundRecords records, ISoundLoadSeams seams) { _w = w; _records = records; _seams = seams; }
	private readonly EventWorld _w;
	private readonly EventSoundRecords _records;
	private readonly ISoundLoadSeams _seams;
	private const int DoorSound = 6, DoubleSound = 8, MoveSound = 12;

	public void LoadAll()
	{
		// Trigger 0 is skipped.
		for (int tNum = 1; tNum < _w.Triggers.Length; tNum++)
		{
			EventTrigger trigger = _w.Triggers[tNum];
			int code = trigger.Code;
			// The walk follows straight-line order and ends at the first op 1.
			for (bool stop = false; !stop; )
			{
				ushort word = _w.Code.Word(code);
				bool queued = (word & EventMachine.QueuedBit) != 0;
				int op = word & ~EventMachine.QueuedBit;
				// Queued instructions carry a 4-byte continuation after their operands, which is
				// added to reach the next instruction.
				int operands = code + 4, next = operands + 2 * _w.Code.Signed(code + 2) + (queued ? 4 : 0);
				switch (op)
				{
					case 1: stop = true; break;
					// These ops carry a 4-byte jump target after their operands.
					case 3: case 4: case 30: case 43: case 44: case 50: case 51: case 60: case 67: case 81: case 85:
						next += 4; break;
					// The sound operand sits at the same offsets the runner reads: +6 for doors,
					// +8 for double doors and +12 for distance moves.
					case 5: case 6: Load(trigger.Data[_w.Code.Signed(operands + DoorSound)]); break;
					case 35: case 36: Load(trigger.Data[_w.Code.Signed(operands + DoubleSound)]); break;
					case 47: Load(trigger.Data[_w.Code.Signed(operands + MoveSound)]); break;
				}
				code = next;
			}
		}
	}

	public void Load(int record)
	{
		// Records below 1 mean no sound. Each start or end id is loaded only when positive.
		if (record < 1) return;
		if (_records.Start(record) > 0) _seams.LoadSound(_records.Start(record));
		if (_records.End(record) > 0) _seams.LoadSound(_records.End(record));
	}
}
