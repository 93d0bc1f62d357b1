using QUAVIRA.HostApi;

namespace QUAVIRA.Recording;

/// <summary>
/// Reads a tape back, entry by entry, as the engine played it.
/// </summary>
public static class TapeReader
{
	/// <param name="raw">The raw tape, as <see cref="TapeWriter.Unpack"/> returns it.</param>
	public static IEnumerable<TapeEntry> Read(byte[] raw)
	{
		using var r = new BinaryReader(new MemoryStream(raw), System.Text.Encoding.UTF8);
		var previous = TapeFrames.Start;
		var previousTyped = Array.Empty<byte>();
		// Entries run back to back with no count or lengths, so the stream's end is the only stop.
		while (r.BaseStream.Position < r.BaseStream.Length)
		{
			TapeEntry e;
			try
			{
				e = (TapeKind)r.ReadByte() switch
				{
					TapeKind.Clock => new ClockEntry(r.ReadUInt32()),
					TapeKind.Now => new NowEntry(r.ReadInt64()),
					TapeKind.WalkStart => new WalkStartEntry(r.ReadString(), r.ReadString(), r.ReadBoolean()),
					TapeKind.Note => new NoteEntry(r.ReadString()),
					TapeKind.Checkpoint => new CheckpointEntry(r.ReadInt64(), r.ReadUInt64()),
					TapeKind.Frame => new FrameEntry(TapeFrames.Read(r, in previous, previousTyped, out previousTyped)),
					var kind => throw new InvalidDataException($"tape entry kind {(byte)kind}"),
				};
			}
			catch (EndOfStreamException)
			{
				// A tape cut short: whatever it holds complete is the recording.
				yield break;
			}

			// This mirrors the writer: a walk start puts the baseline back on the sentinel. The
			// typed baseline moves through the out argument above.
			if (e is WalkStartEntry) { previous = TapeFrames.Start; previousTyped = []; }
			else if (e is FrameEntry f) previous = f.Input;
			yield return e;
		}
	}
}
