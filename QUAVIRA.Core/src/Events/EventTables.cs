using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>One trigger-table entry: a code offset, 32 data operands, the watched state,
/// the Armed byte and One-Shot.</summary>
public sealed class EventTrigger
{
	/// <summary>
	/// Data slots 30 and 31 are overwritten when a door or move record is queued.
	/// </summary>
	public const int DataWords = 32;
	public int Code;
	public int[] Data = new int[DataWords];
	public short WatchedState;
	public byte Armed;
	public byte LastSeen;
	public byte OneShot;
	public byte Mode;
}

/// <summary>One Bound Area: an axis-aligned box between Min and Max, inclusive on every side.</summary>
public sealed class BoundArea
{
	public short State;
	public short Trigger;
	public byte Armed;
	public byte Inside;
	public byte OneShot;
	public BoundAreaWatch Watch;
	public Vec3 Min, Max;
	public int ObjectId;

	/// <summary>
	/// A NaN coordinate fails every comparison and so counts as inside.
	/// </summary>
	public bool Contains(Vec3 p) => !(p.X < Min.X || p.X > Max.X || p.Y < Min.Y || p.Y > Max.Y || p.Z < Min.Z || p.Z > Max.Z);
}

/// <summary>One Special record.</summary>
public sealed class EventSpecial
{
	public short State;
	public short Trigger;
	public SpecialKind Kind;
	public byte Armed, Unknown8, OneShot;
	public int[] Arguments = new int[4];
}

/// <summary>One switch record.</summary>
public sealed class EventSwitch
{
	public int ObjectId;                                                 // switch prop id
	public bool InitiallyOn;
	/// <summary>
	/// Because 0 means none, switch 0 cannot be a link target.
	/// </summary>
	public int Link;                                                     // next linked switch index, 0 = none
	public short Target;
	public short Sound, KeyItem;
	public byte IsEntity, Flags;
	public byte Enabled, On, OneShot, Unlocked;
}

/// <summary>Object id translation: id/100000 selects the bsp's first number (16 aliases bsp 0),
/// the remainder is added to it to index the tag table.</summary>
public sealed class ObjectIds
{
	public ObjectIds(int[] bspFirst, int[] tags) { _bspFirst = bspFirst; _tags = tags; }
	private readonly int[] _bspFirst, _tags;
	private const int PerBsp = 100000, BspZeroAlias = 0x10;

	public int Number(int id)
	{
		// Id 1600042 gives bsp 16, which is aliased to 0, giving _bspFirst[0] + 42. Ids below
		// 100000 are returned as they are.
		int bsp = id / PerBsp;
		if (bsp == 0) return id;
		if (bsp == BspZeroAlias) bsp = 0;
		return _bspFirst[bsp] + id % PerBsp;
	}

	public int Tag(int id) => _tags[Number(id)];

	/// <summary>Bounds-checked leg of ObjectIdToObject: unknown or out-of-range ids are None (0).</summary>
	public int TagOrNone(int id)
	{
		if (!Known(id)) return 0;
		int n = Number(id);
		return n >= 0 && n < _tags.Length ? _tags[n] : 0;
	}

	public int Slot(int id) => ObjectRef.Of(TagOrNone(id)).Index;

	/// <summary>Slots outside the creature array (0..199) are -1.</summary>
	public int CreatureSlot(int id)
	{
		int slot = Slot(id);
		// Valid creature slots are 0..199.
		return slot is < 0 or >= 200 ? -1 : slot;
	}

	private bool Known(int id)
	{
		int bsp = id / PerBsp;
		return bsp == 0 ? true : (bsp == BspZeroAlias ? 0 : bsp) < _bspFirst.Length;
	}
}
