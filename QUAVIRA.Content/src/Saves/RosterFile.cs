using System.Buffers.Binary;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// A party's character roster file: a page of fifteen places and a page of
/// fifteen values, then the member records in place order. The file is handed
/// back whole every time a place, a value or a record changes.
/// </summary>
public sealed class RosterFile : IRoster
{
    /// <summary>
    /// 120 = 15 places + 15 values at four bytes each. Places fill bytes 0 to 59 and values fill 60
    /// to 119.
    /// </summary>
    private const int Slots = 15, PageBytes = 120;

    private readonly Action<byte[]>? _written;
    private int _slotsInFile;
    private readonly byte[][] _records = new byte[Slots][];
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<PartyMember, byte[]> _readFrom = new();
    public int[] Places { get; } = new int[Slots];
    public int[] Values { get; } = new int[Slots];

    public RosterFile(byte[]? file, Action<byte[]>? written = null)
    {
        _written = written;
        // Counts whole records after the pages, clamped to 0..15. A null or page-only file counts
        // none.
        _slotsInFile = file is null ? 0 : Math.Clamp((file.Length - PageBytes) / MemberRecordBytes.Size, 0, Slots);
        for (int slot = 0; slot < Slots; slot++)
        {
            // Every slot gets its own zeroed buffer, so a slot the file does not cover reads as
            // zeros and _records never holds null.
            _records[slot] = new byte[MemberRecordBytes.Size];
            // A file shorter than the pages is ignored entirely, leaving both pages zero.
            if (file is not null && file.Length >= PageBytes)
            {
                Places[slot] = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(slot * 4));
                Values[slot] = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(Slots * 4 + slot * 4));
                int at = RosterRules.PlaceOf(slot);
                if (file.Length >= at + MemberRecordBytes.Size) file.AsSpan(at, MemberRecordBytes.Size).CopyTo(_records[slot]);
            }
        }
    }

    /// <summary>Replace the document with another file's, records and all.</summary>
    public void Restore(byte[] file)
    {
        // Parsed without a callback, so only this instance's WriteHeader reports the result.
        var other = new RosterFile(file);
        other.Places.CopyTo(Places, 0);
        other.Values.CopyTo(Values, 0);
        for (int slot = 0; slot < Slots; slot++) _records[slot] = other._records[slot];
        _slotsInFile = other._slotsInFile;
        WriteHeader();
    }

    /// <summary>A fresh copy of the slot's record, decoded.</summary>
    public PartyMember Read(int slot)
    {
        // Cloned so that later edits to the slot do not change the bytes this member is rewritten
        // from.
        var bytes = (byte[])_records[slot].Clone();
        var member = MemberRecordBytes.Read(bytes);
        // The table holds each member's base bytes by reference identity and drops them along with
        // the member.
        _readFrom.AddOrUpdate(member, bytes);
        return member;
    }

    /// <summary>Seat a member, keeping the two pages consistent.</summary>
    public void Write(int slot, PartyMember member, int value)
    {
        Places[slot] = RosterRules.PlaceOf(slot);
        _records[slot] = RecordOf(member);
        // Grows the record count, so Bytes includes this slot even if its place is later cleared.
        _slotsInFile = Math.Max(_slotsInFile, slot + 1);
        Values[slot] = value;
        // Reported only after the place, record and value are all set.
        WriteHeader();
    }

    /// <summary>A record changed where the page did not.</summary>
    public void WriteRecord(int slot, PartyMember member)
    {
        _records[slot] = RecordOf(member);
        _slotsInFile = Math.Max(_slotsInFile, slot + 1);
        WriteHeader();
    }

    /// <summary>A field the model does not carry, rewritten in the record bytes the original wrote.</summary>
    public void EditRecord(int slot, Action<byte[]> edit)
    {
        // Edits the live slot buffer in place. Members already read keep their own copies.
        edit(_records[slot]);
        WriteHeader();
    }

    public PartyMember Adopt(byte[] record)
    {
        var bytes = (byte[])record.Clone();
        var member = MemberRecordBytes.Read(bytes);
        _readFrom.AddOrUpdate(member, bytes);
        return member;
    }
    public void WriteHeader() => _written?.Invoke(Bytes());

    /// <summary>The bytes of a member's own record: what it was read from, updated field by field.</summary>
    public byte[] RecordOf(PartyMember member)
    {
        // A member never read or adopted here starts from zeros, so fields Write does not set come
        // out 0 instead of being kept.
        var bytes = _readFrom.TryGetValue(member, out var were) ? (byte[])were.Clone() : new byte[MemberRecordBytes.Size];
        MemberRecordBytes.Write(member, bytes);
        return bytes;
    }

    /// <summary>The whole file: the page, then the records up to the last seat used.</summary>
    public byte[] Bytes()
    {
        // Takes the later of the last non-zero place and the last record the file had. With
        // neither, last is -1 and no record is copied.
        int last = Math.Max(Array.FindLastIndex(Places, p => p != 0), _slotsInFile - 1);
        var file = new byte[RosterRules.PlaceOf(last + 1)];
        for (int slot = 0; slot < Slots; slot++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(slot * 4), Places[slot]);
            BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(Slots * 4 + slot * 4), Values[slot]);
        }
        // Records past last are left out even if they hold data.
        for (int slot = 0; slot <= last; slot++) _records[slot].CopyTo(file, RosterRules.PlaceOf(slot));

        return file;
    }
}
