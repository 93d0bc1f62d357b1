using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>The event-machine interpreter: steps scenario bytecode, queues door and timer records, and hands
/// the remaining commands to the keyed instructions or the engine seams.</summary>
public sealed class EventMachine
{
	/// <summary>
	/// The top bit of a command word marks an instruction that goes to the queue, and the low
	/// fifteen bits are the opcode. Runner and purge code reject queue records whose word lacks
	/// this bit.
	/// </summary>
	public const int QueuedBit = 0x8000;
	public const int World = -1;
	private const int ReleaseOperands = 4;
	/// <summary>
	/// Data slots 30 and 31 are the runner's sound-started and turned-back words, so every door or
	/// move record uses them.
	/// </summary>
	private const int QueueWordA = 30;
	private const int QueueWordB = 31;
	/// <summary>
	/// Six low bits set, one for each player slot 0..5.
	/// </summary>
	private const byte PerPlayer = 0x3F;

	private readonly EventWorld _w;
	private readonly IBspEntrance? _bsp;
	private readonly EventInstructions? _instr;

	public EventMachine(EventWorld w, IBspEntrance? translation = null, EventInstructions? instructions = null)
	{ _w = w; _bsp = translation; _instr = instructions; }

	/// <summary>
	/// Each instruction is a 4-byte header (command word, operand count word) followed by 2-byte
	/// operands. Each operand is an index into data, not a literal. Execution stops at the first
	/// pause.
	/// </summary>
	public void Run(int code, int who, int[] data)
	{
		EventCode co = _w.Code;
		int pc = code;
		bool pause = false;
		do
		{
			int instrAt = pc;
			int cmdWord = co.Word(pc);
			int cmd = cmdWord & ~QueuedBit;
			// Steps past the header; operands start at instrAt + 4.
			pc += 4;
			switch (cmd)
			{
				case 1: case 2: pause = true; break;                           // TSP_PAUSE / EVENT_PAUSE
				case 3: pc = co.Long(pc); break;                               // GOTO
				// A false state skips the 4-byte jump target.
				case 4: pc = _w.States[Operand(data, ref pc)] != 0 ? co.Long(pc) : pc + 4; break;
				case 5: case 6: case 35: case 36: case 47:                     // purge records on the same object, then queue
					// pc is not advanced here. The queued record keeps instrAt and reads its
					// operands later, and Done resumes at the continuation address.
					_w.Queue.Purge(data[(int)co.Signed(pc)], co);
					// Add stores this same array by reference, so the reset and the runner's later
					// writes land in the caller's data, such as a trigger's Data.
					data[QueueWordA] = data[QueueWordB] = 0;
					_w.Queue.Add(instrAt, who, data);
					pause = true;
					break;
				case 7: _w.Queue.Add(instrAt, who, data); pause = true; break; // DELAY
				case 8: { int n = Operand(data, ref pc); _w.States[n] = (byte)Operand(data, ref pc); break; }
				case 9: _w.States[Operand(data, ref pc)] ^= 1; break;          // TOGGLE
				case 10: { int sw = Operand(data, ref pc); HitLinkSwitch(World, sw, Operand(data, ref pc)); break; }
				// Passes the opposite of the switch's current On state.
				case 11: { int sw = Operand(data, ref pc); HitLinkSwitch(World, sw, _w.Switches[sw].On ^ 1); break; }
				case 12: _w.Triggers[Operand(data, ref pc)].Armed = 1; break;
				case 13: _w.Triggers[Operand(data, ref pc)].Armed = 0; break;
				case 14: { var b = _w.BoundAreas[Operand(data, ref pc)]; b.Armed = 1; if (b.OneShot == 2) b.Armed = PerPlayer; break; }
				case 15: _w.BoundAreas[Operand(data, ref pc)].Armed = 0; break;
				case 16: _w.Switches[Operand(data, ref pc)].Enabled = 1; break;
				case 17: _w.Switches[Operand(data, ref pc)].Enabled = 0; break;
				// Always reads four operands; ids of zero or less are skipped, so unused operands
				// can point at a zero data word.
				case 37: for (int i = 0; i < ReleaseOperands; i++) Release(Operand(data, ref pc)); break;
				case 43: pc = AllInBound(_w.BoundAreas[Operand(data, ref pc)]) ? co.Long(pc) : pc + 4; break;
				case 55: CallEvent(Operand(data, ref pc), who); break;         // CALL_EVENT
				case 33: case 34:
					if (_bsp != null)                                          // entrance translations
					{ GotoBsp(who, data, ref pc, _bsp); break; }
					// Without a translation, 33 and 34 take the default path like any other
					// command.
					goto default;
				case 32: case 31: case 29: case 26: case 24:
				case 22: case 21: case 20: case 19:
					break;                                                     // legacy no-ops
				// Stores the logical NOT of the operand: zero gives 1 and anything else gives 0.
				case 56: { int n = Operand(data, ref pc); _w.States[n] = (byte)(Operand(data, ref pc) == 0 ? 1 : 0); break; }
				default:
					if (cmd < 1 || cmd > 86) throw new InvalidOperationException($"DEEP6: EVENT CMD ERROR ({cmd})");
					// Keyed instructions get the first chance; each path returns the new pc.
					pc = _instr != null && _instr.Handles(cmd) ? _instr.Run(this, cmd, pc, who, data)
						: Seam(cmd, instrAt, pc, who, data, ref pause);
					break;
			}
		}
		while (!pause);
	}

	private void GotoBsp(int who, int[] data, ref int pc, IBspEntrance move)
	{
		int bsp = Operand(data, ref pc);
		if (!_w.Seams.BspLoaded(bsp)) throw new InvalidOperationException("DEEP6: XLATETOBSP BSP IS NULL");
		int ep = Operand(data, ref pc), ex = Operand(data, ref pc);
		if (ep != 0) ep = _w.Seams.NavPointIndex(bsp, ep);
		if (ex != 0) ex = _w.Seams.NavPointIndex(bsp, ex);
		move.Translate(who, bsp, ep, ex);
	}

	/// <summary>QDone: continuation off the slot's own who and data.</summary>
	public void Done(int slot, int code)
	{
		int returnAddress = _w.Code.ReturnAddress(code);
		var slotEvent = _w.Queue.Events[slot];
		// Who and data are read before Remove, because Run can Add a record that reuses this freed
		// slot and overwrites them.
		short keptWho = slotEvent.Who;
		int[] keptData = slotEvent.Data;
		_w.Queue.Remove(slot);
		Run(returnAddress, keptWho, keptData);
	}

	/// <summary>HitLinkedSwitch: walk the links, sync the first switch's target state, One-Shot disables;
	/// each further link takes the state of the one before it.</summary>
	public void HitLinkSwitch(int first, int sw, int state)
	{
		// Reaching the starting switch again ends a circular chain, and the World start (-1) never
		// matches a real index.
		if (sw == first) return;
		do
		{
			EventSwitch s = _w.Switches[sw];
			if (first == World)
			{
				first = sw;
				// Only the first switch writes its target state; a negative Target writes none.
				if (s.Target >= 0) _w.States[s.Target] = (byte)state;
			}
			if (s.On != state)
			{
				s.On = (byte)state;
				// One-Shot disables only on an actual change, not on a hit that leaves the state
				// unchanged.
				if (s.OneShot != 0) s.Enabled = 0;
				if (s.IsEntity != 1) SwitchProp(s);
			}
			if (s.Link == 0) return;
			sw = s.Link;
			state = s.On;
		} while (sw != first);
	}

	/// <summary>An entity switch has no prop; otherwise animate + hide polygons.</summary>
	private void SwitchProp(EventSwitch s)
	{
		int slot = _w.Ids.Slot(s.ObjectId);
		if (s.On != 0)
		{
			if ((s.Flags & 1) != 0) _w.Seams.AnimateSwitchProp(slot, 0);
			// Flag 8 hides polygons unless flag 16 is also set.
			if ((s.Flags & 16) == 0 && (s.Flags & 8) != 0) _w.Seams.HidePolygons(slot, 1, 1);
		}
		else
		{
			if ((s.Flags & 1) != 0 && _w.Seams.SwitchPropAnimationLoaded(slot)) _w.Seams.AnimateSwitchProp(slot, 1);
			if ((s.Flags & 16) == 0 && (s.Flags & 8) != 0) _w.Seams.HidePolygons(slot, 1, 0);
		}
	}

	/// <summary>ReleaseObject(Id): releases only a live creature being held, restores its saved action
	/// and gives it a new target.</summary>
	private void Release(int objectId)
	{
		if (objectId <= 0) return;
		int slot = _w.Ids.CreatureSlot(objectId);
		if (slot < 0) return;                                  // not a creature slot
		Creature c = _w.Creatures[slot];
		// Only a live creature in the ReleaseObject action is released; anything else is left
		// alone.
		if (c.InUse == 0 || c.DeathState != 0 || c.Action != (ushort)CreatureAction.Held) return;
		c.Action = (ushort)c.ActionArg;
		_w.Holds.Remove(slot);
		_w.Seams.SetTarget(slot, _w.Seams.FindATarget(_w.Steered), 1);
	}

	/// <summary>eventAllPlayersInBoundArea: every in-use creature in slots 0..5, dead ones too.</summary>
	private bool AllInBound(BoundArea b)
	{
		// Unused slots pass, so with no player slots in use the result is true.
		for (int i = 0; i < 6; i++)
		{
			Creature c = _w.Creatures[i];
			if (c.InUse != 0 && !b.Contains(c.Position)) return false;
		}
		return true;
	}

	/// <summary>CallEvent: runs the trigger's code; a player caller disables it for that player,
	/// any other caller disables it only under One-Shot.</summary>
	private void CallEvent(int t, int who)
	{
		if (t == 0) return;                                    // CALL_EVENT 0 no-op
		EventTrigger trig = _w.Triggers[t];
		// The disarm below happens when this Run first pauses, not when its queued records finish.
		Run(trig.Code, who, trig.Data);
		if (who >= 0 && who < 6) trig.Armed = (byte)EventChecks.DisableForPlayer(_w, who, trig.OneShot, trig.Armed);
		else if (trig.OneShot != 0) trig.Armed = 0;
	}

	private int Seam(int op, int at, int pc, int who, int[] data, ref bool stop)
	{
		EventCode co = _w.Code;
		// The operand count sits at header + 2.
		short ops = co.Signed(at + 2);
		int count = ops > 0 ? ops : 0;                       // negatives count no operands
		int[] args = new int[count];
		for (int j = 0; j < args.Length; j++) args[j] = Operand(data, ref pc);
		// For these the 4-byte target follows the operands; a true result jumps and a false one
		// skips it.
		bool queued = op is 30 or 44 or 50 or 51 or 60 or 67 or 81 or 85;   // these carry a jump target
		bool retry = _w.Seams.Instruction(new EventInstruction(op, args, who, queued));
		if (queued) return retry ? co.Long(pc) : pc + 4;
		stop |= retry;                                       // a true result pauses the interpreter
		return pc;
	}

	private int Operand(int[] data, ref int pc)
	{
		// The operand is a signed 16-bit data index, so a negative word throws.
		int v = data[(int)_w.Code.Signed(pc)];
		pc += 2;
		return v;
	}
}
