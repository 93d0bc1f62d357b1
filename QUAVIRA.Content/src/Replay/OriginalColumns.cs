namespace QUAVIRA.Content.Replay;

using System.Buffers.Binary;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;

/// <summary>The Delphi world's byte layouts and FNV-1a column hashes: MEMBER.INC's 10232-byte
/// records, creature slots, object dump lines, and the four state hashes (game/clk/efx/cam).
/// Presentation columns (nmon, tfade, pt*) are the Delphi window's own and stay with the
/// player pair.</summary>
public sealed class OriginalColumns
{
    /// <summary>The column order the pair reads.</summary>
    public static readonly IReadOnlyList<string> Computed =
        ["seed", "nmon", "mon", "obj", "pc", "clk", "gs", "rdy", "tgt", "efx", "cam"];

    /// <summary>
    /// This is FNV-1a's 32-bit offset basis, and Fnv multiplies by the matching prime 16777619.
    /// </summary>
    private const uint FnvStart = 2166136261;
    private const int MemberRecordBytes = 10232;
    private const int Members = 6;
    private const int CreatureRecordBytes = 680;
    private const int EffectSlots = 32;
    private const uint WorldGameState = 4;
    private const int ObjectDumpBytes = 176;
    /// <summary>
    /// Creatures leaves the four-byte word at each of these offsets out of its hash.
    /// </summary>
    private static readonly IReadOnlyList<int> CreaturePointers = [0, 4, 280, 660];

    // Position from 8, pitch heading roll from 20, frame at 32, leaf words at 40, the matrix
    // from 44, objecttag at 112, state and visibility at 124 (POINT.INC + INSTANT.PAS record order).
    private static readonly IReadOnlyList<(string Name, int At, int Width, Func<WorldObject, uint> Value)> ObjectFields =
    [
        ("Position.X", 8, 4, o => Bits(o.Position.X)),
        ("Position.Y", 12, 4, o => Bits(o.Position.Y)),
        ("Position.Z", 16, 4, o => Bits(o.Position.Z)),
        ("Pitch", 20, 4, o => Bits(o.Pitch)),
        ("Heading", 24, 4, o => Bits(o.Heading)),
        ("Roll", 28, 4, o => Bits(o.Roll)),
        ("Frame", 32, 4, o => (uint)o.Frame),
        ("Leaf", 40, 2, o => (ushort)o.Leaf),
        ("LeafInterior", 42, 2, o => (ushort)o.LeafInterior),
        ("Orientation.M00", 44, 4, o => Bits(o.Orientation.M00)),
        ("Orientation.M01", 48, 4, o => Bits(o.Orientation.M01)),
        ("Orientation.M02", 52, 4, o => Bits(o.Orientation.M02)),
        ("Orientation.M10", 56, 4, o => Bits(o.Orientation.M10)),
        ("Orientation.M11", 60, 4, o => Bits(o.Orientation.M11)),
        ("Orientation.M12", 64, 4, o => Bits(o.Orientation.M12)),
        ("Orientation.M20", 68, 4, o => Bits(o.Orientation.M20)),
        ("Orientation.M21", 72, 4, o => Bits(o.Orientation.M21)),
        ("Orientation.M22", 76, 4, o => Bits(o.Orientation.M22)),
        ("ObjectTag", 112, 4, o => o.ObjectTag),
        ("State", 124, 1, o => (uint)o.State),
        ("Visible", 125, 1, o => o.Visible),
    ];

    // The dumped-but-unhashed line fields: Shadow (GSPS.PAS).
    private static readonly IReadOnlyList<(string Name, int At, int Width, Func<WorldObject, uint> Value)> DumpedFields =
    [
        ("Shadow", 126, 1, o => o.ShadowTexture),
    ];

    private readonly WalkWorld _world;
    private readonly byte[] _members;
    // The loaded creature records, one 680-byte slot each.
    private readonly byte[] _creatureBase;

    public OriginalColumns(WalkWorld world, IReadOnlyList<IReadOnlyList<byte>> memberRecords, byte[] creatureRecords)
    {
        _world = world;
        _members = new byte[Members * MemberRecordBytes];
        // Up to six records are copied, and any missing slots stay zero.
        for (var i = 0; i < Math.Min(Members, memberRecords.Count); i++)
            memberRecords[i].ToArray().CopyTo(_members, i * MemberRecordBytes);
        // The array is held, not copied, so changes to the caller's array show up in later
        // CreatureBytes calls and hashes.
        _creatureBase = creatureRecords;
    }

    /// <summary>
    /// The column order must match Computed. nmon is decimal, the rest are eight lowercase hex
    /// digits, and gs is always the constant 4.
    /// </summary>
    public string[] Read() =>
    [
        $"{_world.RandomSeed:x8}", $"{_world.Creatures.Count}", $"{Creatures():x8}",
        $"{Objects():x8}", $"{MemberRecords():x8}", $"{Clock():x8}", $"{WorldGameState:x8}",
        $"{Ints(_world.ReadyModes):x8}", $"{_world.Simulation.Target:x8}", $"{Effects():x8}",
        $"{Camera():x8}",
    ];

    /// <summary>What the save shell writes back: the loaded records with every transcribed
    /// member field laid over, as SaveMember would write them. Materialized, not occupancy: a
    /// vacant loaded record saves over the caller's next revision.</summary>
    public byte[] MemberBytes()
    {
        // The buffer is cloned so laying fields over it never changes the loaded image. Slots not
        // in the party keep their loaded bytes, or zeros if none were loaded.
        var bytes = (byte[])_members.Clone();
        for (var i = 0; i < Math.Min(Members, _world.Creatures.Count); i++)
            if (_world.World.Party.Contains(i))
                LayMember(bytes.AsSpan(i * MemberRecordBytes, MemberRecordBytes), _world.Creatures[i], _world.Inventory.Members[i]);
        return bytes;
    }

    /// <summary>One creature's 680-byte record refreshed in the loaded image (join credit,
    /// join.rl:2): the loaded bytes hold everything this seam does not transcribe.</summary>
    public byte[] CreatureBytes(int slot)
    {
        var bytes = new byte[CreatureRecordBytes];
        var fresh = _creatureBase;
        // Without a full loaded record for the slot, the transcribed fields are laid over zeros.
        if (fresh is not null && (slot + 1) * CreatureRecordBytes <= fresh.Length)
            Array.Copy(fresh, slot * CreatureRecordBytes, bytes, 0, CreatureRecordBytes);
        Lay(bytes, 0, _world.Creatures[slot], OriginalCreatureFields.Record);
        return bytes;
    }

    /// <summary>Every transcribed field whose view of WW's state differs from the save's own
    /// record bytes: the transcription check (field, at, width, order as in coll.pas; missiles
    /// read Missile as TToggle, 'wrong... needs changing' per coll.pas:105).</summary>
    public List<(int Creature, string Field, uint A, uint B)> FieldDifferences(byte[] original)
    {
        var differences = new List<(int Creature, string Field, uint A, uint B)>();
        for (var slot = 0; slot < _world.Creatures.Count && (slot + 1) * CreatureRecordBytes <= original.Length; slot++)
            foreach (var (name, at, width, value) in OriginalCreatureFields.Record)
            {
                var start = slot * CreatureRecordBytes + at;
                var expected = 0u;
                // This is a little-endian read of width bytes from the save.
                for (var i = 0; i < width; i++) expected |= (uint)original[start + i] << 8 * i;
                // Below width 4 the value is masked to its low bytes; for example, width 2 gives
                // (1 << 16) - 1 = 0xFFFF. Width 4 needs its own branch, because a C# int shift by
                // 32 shifts by 0, which would make the mask 1 - 1 = 0.
                var actual = (uint)(width == 4 ? (int)value(_world.Creatures[slot])
                    : (int)value(_world.Creatures[slot]) & (1 << 8 * width) - 1);
                // A holds the save's bytes and B holds WW's value.
                if (expected != actual) differences.Add((slot, name, expected, actual));
            }
        return differences;
    }

    private uint MemberRecords() => Fnv(FnvStart, MemberBytes());

    private uint Creatures()
    {
        var hash = FnvStart;
        for (var i = 0; i < _world.Creatures.Count; i++)
        {
            var record = CreatureBytes(i);
            var start = 0;
            // Hashing chained slices equals hashing their concatenation. So this hashes the
            // 680-byte record minus the words at 0, 4, 280 and 660, which leaves bytes 8..279,
            // 284..659 and 664..679. The first two slices are empty.
            foreach (var at in CreaturePointers.Append(CreatureRecordBytes))
            {
                hash = Fnv(hash, record.AsSpan(start, at - start));
                start = at + sizeof(int);
            }
        }
        return hash;
    }

    private uint Objects()
    {
        var hash = FnvStart;
        for (var i = 0; i < _world.Creatures.Count; i++)
            hash = GraphicObject(hash, _world.World.CreatureObjects.GetValueOrDefault(i));
        for (var i = 0; i < EffectSlots; i++)
            hash = GraphicObject(hash, HashedObject(_world.Creatures.Count + i));
        return hash;
    }

    /// <summary>
    /// These are raw bit patterns, so 0.0 and -0.0 hash and compare as different, and NaNs compare
    /// by payload.
    /// </summary>
    private static uint Bits(float v) => BitConverter.SingleToUInt32Bits(v);

    private static uint GraphicObject(uint hash, WorldObject? o)
    {
        if (o is null) return Fnv(hash, "-"u8);
        // 17 four-byte, 2 two-byte and 2 one-byte fields make 74 bytes, matching ObjectFields.
        // Adding a field there means changing this size.
        Span<byte> bytes = stackalloc byte[sizeof(uint) * 17 + sizeof(ushort) * 2 + sizeof(byte) * 2];
        var at = 0;
        foreach (var (_, _, width, value) in ObjectFields)
        {
            var v = value(o);
            for (var i = 0; i < width; i++) bytes[at++] = (byte)(v >> 8 * i);
        }
        return Fnv(hash, bytes);
    }

    /// <summary>Creatures then the effect pool's 32 slots: exactly what instant.pas prints.</summary>
    private WorldObject? HashedObject(int index) => index < _world.Creatures.Count
        ? _world.World.CreatureObjects.GetValueOrDefault(index)
        : index - _world.Creatures.Count < EffectSlots
            ? _world.Effects.Table[index - _world.Creatures.Count]?.Body
            : null;

    /// <summary>Every dumped object line's difference from the loaded image, over Position,
    /// the transform, tag, state, visibility and shadow (the line's fields the saves dump).</summary>
    public List<(int Object, string Field, uint A, uint B)> ObjectDifferences(byte[] original)
    {
        var differences = new List<(int Object, string Field, uint A, uint B)>();
        // The loop stops at whichever is shorter: the objects, or the dump's whole 176-byte lines.
        for (var index = 0; index < _world.Creatures.Count + EffectSlots && (index + 1) * ObjectDumpBytes <= original.Length; index++)
        {
            var line = original.AsSpan(index * ObjectDumpBytes, ObjectDumpBytes);
            // Each line opens with a presence word, so field offsets are read 4 bytes past it.
            var present = BinaryPrimitives.ReadUInt32LittleEndian(line);
            var o = HashedObject(index);
            if (present == 0 || o is null)
            {
                // INSTANT.PAS's dump with no object: zeros.
                var expected = (uint)(o is not null ? 1 : 0);
                if (present != expected) differences.Add((index, "Present", present, expected));
            }
            else
            {
                foreach (var (name, at, width, value) in ObjectFields.Concat(DumpedFields))
                {
                    var dumped = 0u;
                    for (var i = 0; i < width; i++) dumped |= (uint)line[4 + at + i] << 8 * i;
                    if (dumped != value(o)) differences.Add((index, name, dumped, value(o)));
                }
            }
        }
        return differences;
    }

    private uint Clock() => ClockHash(_world.Simulation.Clock.Hhmm, _world.Simulation.Clock.Seconds, _world.Simulation.Clock.Speed);

    /// <summary>clk's column: the three fields play/init.pas reads off the clock record (time
    /// of day, challenge timer, speed), the original's clockstate.</summary>
    public static uint ClockHash(uint hhmm, uint seconds, int speed)
    {
        Span<byte> bytes = stackalloc byte[sizeof(int) * 3];
        var at = 0;
        // These are three little-endian int32s in this order, and hhmm and seconds keep their bits
        // through the cast.
        PutI(bytes, ref at, (int)hhmm);
        PutI(bytes, ref at, (int)seconds);
        PutI(bytes, ref at, speed);
        return Fnv(FnvStart, bytes);
    }

    /// <summary>Member records as MEMBER.INC declares them: the eclick/pt* presentation block,
    /// quest, the remaining skills, life state, container, item use, cast path, cast counts,
    /// mana ranges, gold, spec, the item list, and the experience ladder (skills/skillstudy,
    /// level).</summary>
    public static void LayMember(Span<byte> record, Creature c, PartyMember? member)
    {
        // The writers take a byte[], so the work is done on a copy and copied back. The writers
        // run after Lay, so where they touch the same bytes their values win. With no member, only
        // the creature fields are laid.
        var bytes = record.ToArray();
        Lay(bytes, 0, c, OriginalCreatureFields.Member);
        if (member is not null)
        {
            Saves.MemberItemBytes.Write(member, bytes);
            Saves.MemberLexiconBytes.Write(member, bytes);
            Saves.MemberNpcBytes.Write(member, bytes);
            Saves.MemberExperienceBytes.Write(member, bytes);
            Saves.MemberRecordBytes.WriteKillCounts(member, bytes);
            Saves.MemberRecordBytes.WriteResistances(member, bytes);
            Saves.MemberRecordBytes.WriteRatings(member, bytes);
            Saves.MemberRecordBytes.WriteReady(member, bytes);
            Saves.MemberRecordBytes.WriteSkills(member, bytes);
            Saves.MemberRecordBytes.WriteFarMana(member, bytes);
            Saves.MemberRecordBytes.WriteLifeState(member, bytes);
            Saves.MemberRecordBytes.WriteUseList(member, bytes);
        }
        bytes.CopyTo(record);
    }

    private static void Lay(byte[] bytes, int at, Creature c,
        IReadOnlyList<(string Name, int Offset, int Width, Func<Creature, uint> Value)> fields)
    {
        foreach (var (_, layOffset, layWidth, value) in fields)
        {
            var v = value(c);
            // This writes the low width bytes of v, little-endian.
            for (var i = 0; i < layWidth; i++) bytes[at + layOffset + i] = (byte)(v >> 8 * i);
        }
    }

    private static void PutI(Span<byte> b, ref int at, int v) { BinaryPrimitives.WriteInt32LittleEndian(b[at..], v); at += 4; }
    private static void PutF(Span<byte> b, ref int at, float v) => PutI(b, ref at, BitConverter.SingleToInt32Bits(v));
    private static void Put(Span<byte> b, ref int at, Vec3 v) { PutF(b, ref at, v.X); PutF(b, ref at, v.Y); PutF(b, ref at, v.Z); }
    /// <summary>
    /// The matrix goes row-major from M00 to M22, in the same order as ObjectFields' orientation.
    /// </summary>
    private static void Put(Span<byte> b, ref int at, Mat3 m) { foreach (var v in new[] { m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22 }) PutF(b, ref at, v); }

    public static uint Fnv(uint hash, ReadOnlySpan<byte> data)
    {
        // This relies on uint arithmetic wrapping mod 2^32. Empty data returns the hash unchanged,
        // and passing an earlier hash continues the same stream.
        foreach (var b in data) hash = (hash ^ b) * 16777619;
        return hash;
    }

    /// <summary>Effect slots as instant.pas writes them: kind, phase, state and flags, or a dash
    /// for an empty slot (colls.pas/fight.pas/fgraf.pas).</summary>
    private uint Effects()
    {
        var hash = FnvStart;
        // Each effect takes 13 bytes: three int32s, then the low byte of its flags.
        Span<byte> e = stackalloc byte[sizeof(int) * 3 + sizeof(byte)];
        for (var i = 0; i < EffectSlots; i++)
        {
            var effect = i < EffectSlots ? _world.Effects.Table[i] : null;
            if (effect is null) { hash = Fnv(hash, "-"u8); continue; }
            var at = 0;
            PutI(e, ref at, effect.Kind);
            PutI(e, ref at, effect.Phase);
            PutI(e, ref at, effect.State);
            e[at] = (byte)effect.Flags;
            hash = Fnv(hash, e);
        }
        return hash;
    }

    /// <summary>The camera's Vec3/Mat3 fields: approach/winds post camera presets (approach.pas,
    /// winds.pas:620-635) and, in fights, the ringside view (fight.pas:506).</summary>
    private uint Camera()
    {
        var c = _world.Camera;
        // The buffer holds 24 floats (3+9+3+9 = 96 bytes). Changing a camera field's type means
        // changing this size.
        Span<byte> b = stackalloc byte[sizeof(float) * (3 + 9 + 3 + 9)];
        var at = 0;
        Put(b, ref at, c.Position);
        Put(b, ref at, c.Orientation);
        Put(b, ref at, c.View);
        Put(b, ref at, c.Angles);
        return Fnv(FnvStart, b);
    }

    private static uint Ints(IReadOnlyList<int> values)
    {
        // An empty list hashes to FnvStart.
        Span<byte> b = stackalloc byte[values.Count * sizeof(int)];
        var at = 0;
        foreach (var v in values) PutI(b, ref at, v);
        return Fnv(FnvStart, b);
    }

}
