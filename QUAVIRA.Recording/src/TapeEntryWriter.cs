using QUAVIRA.HostApi;

namespace QUAVIRA.Recording;

/// <summary>
/// Serializes tape entries into a <see cref="TapeWriter"/>. The frame entries carry
/// their differences rather than their values: <see cref="TapeFrames"/> says which.
/// </summary>
/// <remarks>Used by the host driving the engine, on its one thread.</remarks>
internal sealed class TapeEntryWriter
{
	private readonly TapeWriter _tape;
	private readonly MemoryStream _buffer = new();
	private readonly BinaryWriter _out;
	private FrameInput _previous = TapeFrames.Start;
	private byte[] _previousTyped = [];

	public TapeEntryWriter(TapeWriter tape)
	{
		_tape = tape;
		_out = new(_buffer, System.Text.Encoding.UTF8, leaveOpen: true);
	}

	public void Clock(uint value) => Entry(TapeKind.Clock, w => w.Write(value));
	public void Now(long ticks) => Entry(TapeKind.Now, w => w.Write(ticks));

	public void WalkStart(WalkStartEntry start)
	{
		// Reset the delta baseline here: the reader resets on every walk start too, so both sides
		// measure a walk's first frame from the sentinel.
		_previous = TapeFrames.Start;
		_previousTyped = [];
		Entry(TapeKind.WalkStart, w => { w.Write(start.Save); w.Write(start.Settings); w.Write(start.ShowsLoading); });
	}

	public void Note(string text) => Entry(TapeKind.Note, w => w.Write(text));

	public void Checkpoint(long frames, ulong hash)
	{
		Entry(TapeKind.Checkpoint, w => { w.Write(frames); w.Write(hash); });
	}

	public void Frame(in FrameInput input)
	{
		var now = input;
		// A copy, kept after the write as the next frame's typed baseline.
		var typed = input.Typed.ToArray();
		var mask = TapeFrames.Differences(in _previous, _previousTyped, in now, typed);
		Entry(TapeKind.Frame, w => TapeFrames.Write(w, mask, in now, typed));
		_previous = now;
		_previousTyped = typed;
	}

	private void Entry(TapeKind kind, Action<BinaryWriter> payload)
	{
		// One buffer is reused, and each entry reaches the tape in a single Write, so a chunk only
		// ever seals on an entry boundary.
		_buffer.SetLength(0);
		_out.Write((byte)kind);
		payload(_out);
		_out.Flush();
		_tape.Write(_buffer.GetBuffer().AsSpan(0, (int)_buffer.Length));
	}
}
