/*
 * Keeps a fixed pool of sixteen records, each tying one monster to up to six riders. A monster's
 * Mount field holds its record index and each rider's Riding holds the monster index; Add and
 * Remove update both sides together with the record. A record is free when its Monster is -1.
 */
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.PartyMovement;

// tfall.c:49318. Who is riding what.
public sealed class MountRecord
{
    /// <summary>
    /// Seats bounds how many Riders entries Add and Remove look at; Add sets it to six or one,
    /// while the array always has six.
    /// </summary>
    public byte Seats;
    public byte Byte3;
    public byte FollowTurns;
    public byte Byte5;
    public short[] Riders { get; } = [-1, -1, -1, -1, -1, -1];
    /// <summary>
    /// Copies another record's values; riders are copied element by element into this record's own
    /// array, so the two records never share it.
    /// </summary>
    public void Take(MountRecord other)
    {
        short monster = other.Monster;
        byte seats = other.Seats;
        byte byte3 = other.Byte3;
        byte followTurns = other.FollowTurns;
        byte byte5 = other.Byte5;
        Monster = monster;
        Seats = seats;
        Byte3 = byte3;
        FollowTurns = followTurns;
        Byte5 = byte5;
        other.Riders.CopyTo(Riders, 0);
    }
    public short Monster = -1;
}

public sealed class MountTable
{
    public const int Count = 16;
    private const int Seats = 6;
    private const int NoRecord = -1;
    public MountRecord[] Records { get; } = [.. Enumerable.Range(0, Count).Select(_ => new MountRecord())];

    /// <summary>
    /// Only Monster is reset; Add refills seats and riders when it claims a record.
    /// </summary>
    public void Init()
    {
        foreach (var record in Records)
        {
            record.Monster = NoRecord;
        }
    }

    /// <summary>
    /// Lowest free index, or -1 once all sixteen are taken.
    /// </summary>
    private int Free() => Array.FindIndex(Records, r => r.Monster == NoRecord);

    // A rider joins the monster's existing record, and takes one of its own
    // when there is not one. A new record seats six on the carrying kind of
    // monster and one on any other. -1 when there is no seat and no record
    // left.
    public int Add(CreatureTable table, int rider, int mount)
    {
        int slot = table[mount].Mount;

        if (slot == NoRecord)
        {
            slot = Free();

            if (slot == NoRecord)
            {
                // With no free record the rider's Riding is cleared to -1, whatever it was before.
                table[rider].Riding = -1;
                return NoRecord;
            }

            table[rider].Riding = (short)mount;
            table[mount].Mount = (short)slot;

            var record = Records[slot];
            record.Monster = (short)mount;
            record.Seats = table[mount].DeathState == DeathStates.Mount ? (byte)Seats : (byte)1;
            record.Byte3 = 0;
            record.FollowTurns = 0;
            // Clears riders left from the record's earlier use before seating this rider in place
            // 0.
            Array.Fill(record.Riders, (short)NoRecord);
            record.Riders[0] = (short)rider;

            return slot;
        }

        var joining = Records[slot];

        // Only the first Seats places are scanned and the first empty one wins, so a one-seat
        // record already holding a rider returns -1.
        for (int place = 0; place < joining.Seats; place++)
        {
            if (joining.Riders[place] == NoRecord)
            {
                table[rider].Riding = (short)mount;
                joining.Riders[place] = (short)rider;

                return slot;
            }
        }

        table[rider].Riding = -1;

        return -1;
    }

    // The record is freed when no seat in it is still taken.
    public bool Remove(CreatureTable table, int rider, int mount)
    {
        // Riding is cleared first, even when the mount has no record and false is returned.
        table[rider].Riding = NoRecord;
        short slot = table[mount].Mount;

        if (slot == NoRecord)
        {
            return false;
        }

        var record = Records[slot];
        bool empty = true;

        // Every place holding this rider is cleared, and empty stays true only if no other rider
        // remains within Seats.
        for (int place = 0; place < record.Seats; place++)
        {
            if (record.Riders[place] == rider)
            {
                record.Riders[place] = NoRecord;
            }
            else if (record.Riders[place] != NoRecord)
            {
                empty = false;
            }
        }

        if (empty)
        {
            // Unlinking the monster as well means its next Add claims a fresh record.
            record.Monster = NoRecord;
            table[mount].Mount = NoRecord;
        }

        return true;
    }
}
