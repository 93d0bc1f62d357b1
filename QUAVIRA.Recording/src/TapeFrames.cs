using System.Text;
using QUAVIRA.HostApi;

namespace QUAVIRA.Recording;

/// <summary>
/// Frame entries carry the <b>differences</b> from one another: the frame counter runs on by one and the other
/// fields change on few frames, so only what changed is written. A walk opens on the sentinel: the first frame's
/// count then runs on from it exactly as it runs on afterwards, and every other field is measured from zero.
/// </summary>
internal static class TapeFrames
{
	/// <summary>What every frame entry is measured from.</summary>
	public static readonly FrameInput Start = new(uint.MaxValue, 0, 0, 0, 0, 0);

	/// <remarks>Which fields differ from their predecessor; the rest are carried over and not written.</remarks>
	public static ushort Differences(in FrameInput before, byte[] typedBefore, in FrameInput now, byte[] typedNow)
		=> (ushort)(
			(now.FrameNumber != before.FrameNumber + 1 ? Field.Frame : 0)
			| (now.ElapsedMilliseconds != before.ElapsedMilliseconds ? Field.Elapsed : 0)
			| (now.PressedButtons != before.PressedButtons ? Field.Buttons : 0)
			| (now.MouseX != before.MouseX ? Field.MouseX : 0)
			| (now.MouseY != before.MouseY ? Field.MouseY : 0)
			| (now.PickedObjectId != before.PickedObjectId ? Field.Picked : 0)
			| (now.Pointer != before.Pointer ? Field.Pointer : 0)

			| (typedNow.AsSpan().SequenceEqual(typedBefore) ? 0 : Field.Typed)
			| (now.MouseMoveX != before.MouseMoveX ? Field.MoveX : 0)
			| (now.MouseMoveY != before.MouseMoveY ? Field.MoveY : 0)

			| (now.HotKey != before.HotKey ? Field.HotKey : 0)
			| (now.SafeModeOverride != before.SafeModeOverride ? Field.Override : 0)
			| (now.PickSource != before.PickSource ? Field.Source : 0)
			| (now.Commands != before.Commands ? Field.Commands : 0));

	/// <summary>
	/// The mask goes first, then the flagged fields in bit order, and Read takes them back in the
	/// same order, so the two must change together. A frame that only advances the counter and
	/// moves MouseX writes mask 8 and one short: four bytes.
	/// </summary>
	public static void Write(BinaryWriter w, ushort mask, in FrameInput input, byte[] typed)
	{
		var changed = (Field)mask;
		w.Write(mask);
		if (changed.HasFlag(Field.Frame)) w.Write(input.FrameNumber);
		if (changed.HasFlag(Field.Elapsed)) w.Write(input.ElapsedMilliseconds);
		if (changed.HasFlag(Field.Buttons)) w.Write(input.PressedButtons);
		if (changed.HasFlag(Field.MouseX)) w.Write(input.MouseX);
		if (changed.HasFlag(Field.MouseY)) w.Write(input.MouseY);
		if (changed.HasFlag(Field.Picked)) w.Write(input.PickedObjectId);
		if (changed.HasFlag(Field.Pointer)) w.Write((byte)input.Pointer);
		// The typed keys go as a one-byte length followed by their bytes, and Read takes them back
		// the same way.
		if (changed.HasFlag(Field.Typed)) { w.Write((byte)typed.Length); w.Write(typed); }
		if (changed.HasFlag(Field.MoveX)) w.Write(input.MouseMoveX);
		if (changed.HasFlag(Field.MoveY)) w.Write(input.MouseMoveY);
		if (changed.HasFlag(Field.HotKey)) w.Write((byte)input.HotKey);
		if (changed.HasFlag(Field.Override)) w.Write(input.SafeModeOverride);
		if (changed.HasFlag(Field.Source)) w.Write((byte)input.PickSource);
		if (changed.HasFlag(Field.Commands)) w.Write((byte)input.Commands);
	}

	/// <param name="before">What <paramref name="typedBefore"/> and the unchanged fields are measured from.</param>
	public static FrameInput Read(BinaryReader r, in FrameInput before, byte[] typedBefore, out byte[] typed)
	{
		var f = (Field)r.ReadUInt16();
		// Unflagged typed keys are the previous frame's, handed back as the new baseline.
		typed = typedBefore;
		// The addition is unsigned and unchecked: from the sentinel's uint.MaxValue, adding one
		// wraps to 0, so a walk whose first frame is 0 writes no frame field.
		var frame = f.HasFlag(Field.Frame) ? r.ReadUInt32() : before.FrameNumber + 1;
		var elapsed = f.HasFlag(Field.Elapsed) ? r.ReadUInt32() : before.ElapsedMilliseconds;
		var buttons = f.HasFlag(Field.Buttons) ? r.ReadUInt16() : before.PressedButtons;
		var x = f.HasFlag(Field.MouseX) ? r.ReadInt16() : before.MouseX;
		var y = f.HasFlag(Field.MouseY) ? r.ReadInt16() : before.MouseY;
		var picked = f.HasFlag(Field.Picked) ? r.ReadInt32() : before.PickedObjectId;
		var pointer = f.HasFlag(Field.Pointer) ? (PointerButtons)r.ReadByte() : before.Pointer;
		if (f.HasFlag(Field.Typed))
			typed = r.ReadBytes(r.ReadByte());
		var moveX = f.HasFlag(Field.MoveX) ? r.ReadInt16() : before.MouseMoveX;
		var moveY = f.HasFlag(Field.MoveY) ? r.ReadInt16() : before.MouseMoveY;
		var hotKey = f.HasFlag(Field.HotKey) ? (WalkHotKey)r.ReadByte() : before.HotKey;
		var safe = f.HasFlag(Field.Override) ? r.ReadBoolean() : before.SafeModeOverride;
		var source = f.HasFlag(Field.Source) ? (PickSource)r.ReadByte() : before.PickSource;
		var commands = f.HasFlag(Field.Commands) ? (WalkCommands)r.ReadByte() : before.Commands;
		// Latin-1 turns each byte into the char of the same value, one for one.
		return new FrameInput(frame, elapsed, buttons, x, y, picked)
		{
			Pointer = pointer,
			Typed = TypedKeys.Of(Encoding.Latin1.GetString(typed)),
			MouseMoveX = moveX,
			MouseMoveY = moveY,
			HotKey = hotKey,
			SafeModeOverride = safe,
			PickSource = source,
			Commands = commands,
		};
	}

	/// <summary>
	/// These values are the mask bits on the tape, so renumbering them misreads every recorded
	/// tape. All fourteen bits fit in the ushort.
	/// </summary>
	[Flags]
	private enum Field : ushort
	{
		Frame = 1, Elapsed = 2, Buttons = 4, MouseX = 8, MouseY = 16, Picked = 32, Pointer = 64,
		Typed = 128, MoveX = 256, MoveY = 512,
		HotKey = 1024, Override = 2048, Source = 4096, Commands = 8192,
	}
}
