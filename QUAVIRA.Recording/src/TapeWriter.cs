using System.IO.Compression;

namespace QUAVIRA.Recording;

/// <summary>
/// The tape: what the engine was fed, held as bytes for the length of the walk and filed at its end. The input stream is
/// small against its running time, so the whole record lives in memory rather than bleeding onto disk first.
/// </summary>
/// <remarks>
/// Held packed: input repeats itself endlessly, so the buffered stream is compressed one chunk at a time rather than
/// one walk at a time: a chunk that fills seals into DEFLATE on the spot, and the open chunk packs whenever a
/// snapshot is asked for. A chunk compresses alone, so a tape is read in chunks too.
/// </remarks>
public sealed class TapeWriter
{
	/// <summary>The ceiling on one tape: a walk that would exceed it stops recording and plays.</summary>
	public const long Limit = 12L << 20;

	/// <summary>Raw bytes per sealed chunk: the granularity of the packing and of the shipped partial.</summary>
	private const int ChunkBytes = 64 << 10;

	private readonly List<byte[]> _chunks = [];
	private readonly MemoryStream _open = new();
	private readonly Lock _gate = new();
	private long _packed;

	/// <summary>True once the sealed packed bytes reach <see cref="Limit"/>: the walk has stopped recording.</summary>
	public bool Full { get; private set; }

	/// <summary>
	/// The bytes held now, packed, with the open chunk reckoned at a quarter of its raw size: what the tape weighs
	/// against <see cref="Limit"/>.
	/// </summary>
	public long PackedBytes
	{
		// For example, 3,000 sealed bytes and 40,000 open raw bytes weigh 3,000 + 10,000 = 13,000.
		get { lock (_gate) return _packed + _open.Length / 4; }
	}

	/// <remarks>The drive's thread: the engine serializing its crossing into the host's.</remarks>
	public void Write(ReadOnlySpan<byte> bytes)
	{
		lock (_gate)
		{
			// The engine plays on; the remainder is the walk's wrap-up, missing its tail: the ceiling yields a
			// partial rather than no record.
			if (Full) return;
			_open.Write(bytes);
			// Sealing after the write lets a chunk run past 64 KiB by up to one entry.
			if (_open.Length >= ChunkBytes) Seal();
		}
	}

	/// <summary>A packed copy of the tape written so far, the open chunk included.</summary>
	public byte[] Snapshot()
	{
		lock (_gate)
		{
			using var snapshot = new MemoryStream();
			using (var w = new BinaryWriter(snapshot))
			{
				var tail = _open.Length > 0 ? Pack(_open.GetBuffer().AsSpan(0, (int)_open.Length)) : null;
				// The layout is a count, then each chunk as a length and its DEFLATE bytes, which
				// Unpack reads in the same order. The open chunk is packed as a copy and stays
				// open.
				w.Write(_chunks.Count + (tail != null ? 1 : 0));
				foreach (var p in tail == null ? (IEnumerable<byte[]>)_chunks : [.. _chunks, tail])
				{ w.Write(p.Length); w.Write(p); }
				w.Flush();
				return snapshot.ToArray();
			}
		}
	}

	/// <summary>The raw tape out of a <see cref="Snapshot"/> (or out of a <c>.ww.tape</c>).</summary>
	public static byte[] Unpack(byte[] snapshot)
	{
		using var r = new BinaryReader(new MemoryStream(snapshot));
		using var raw = new MemoryStream();
		for (var count = r.ReadInt32(); count > 0; count--)
		{
			using var z = new DeflateStream(new MemoryStream(r.ReadBytes(r.ReadInt32())), CompressionMode.Decompress);
			z.CopyTo(raw);
		}
		return raw.ToArray();
	}

	private void Seal()
	{
		_chunks.Add(Pack(_open.GetBuffer().AsSpan(0, (int)_open.Length)));
		_packed += _chunks[^1].Length;
		_open.SetLength(0);
		Full = _packed >= Limit;
	}

	private static byte[] Pack(ReadOnlySpan<byte> raw)
	{
		using var packed = new MemoryStream();
		// Disposing the DeflateStream flushes its last block, and leaveOpen keeps packed readable
		// for ToArray.
		using (var z = new DeflateStream(packed, CompressionLevel.Fastest, true)) z.Write(raw);
		return packed.ToArray();
	}
}
