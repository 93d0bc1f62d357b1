using System.Text;
using QUAVIRA.Core;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// One call to the subordinate that places a dungeon model into the active
/// level box.
///
/// The numeric ranges are written in tiles.
/// </summary>
public sealed record DungeonPlacement(
    int Spoke,
    string BspName,
    int FootprintTileX,
    int FootprintTileY,
    int FootprintTilesWide,
    int FootprintTilesHigh,
    int ModelTileX,
    int ModelHeightTiles,
    int ModelTileY,
    int BoundsOffsetX,
    int BoundsOffsetY,
    bool Streamed)
{
    /// <summary>WORLD_TILE_WORLD_SIZE_F_, the tile pitch of 2^10.</summary>
    public const float TileSize = 1024.0f;

    /// <summary>The role-neutral placement record, in its two coordinate scales.</summary>
    public PlacedInterior ToPlacedInterior() => PlacedInterior.Place(
        BspName,
        FootprintTileX,
        FootprintTileY,
        FootprintTilesWide,
        FootprintTilesHigh,
        ModelTileX,
        ModelHeightTiles,
        ModelTileY,
        BoundsOffsetX,
        BoundsOffsetY,
        Streamed);

    /// <summary>
    /// The model's world origin.
    /// </summary>
    public Vec3 WorldOrigin => ToPlacedInterior().Origin;

    /// <summary>The streaming test's bounds over the footprint.</summary>
    public (int west, int north, int east, int south) StreamingBounds
    {
        get
        {
            var tiles = ToPlacedInterior().Tiles;
            return (tiles.West, tiles.North, tiles.East, tiles.South);
        }
    }
}

/// <summary>
/// The dungeon placement calls in <c>LoadSpokeSegment_</c>, found by walking
/// each of its thirteen spokes.
/// </summary>
public static class DungeonPlacementReader
{
    /// <summary>LoadSpokeSegment_, 3,348 bytes long.</summary>
    private const uint FunctionStart = 0x483038;

    /// <summary>
    /// This length bounds both the copied code and the walk's address checks. Instruction offsets
    /// are address minus FunctionStart.
    /// </summary>
    private const int FunctionLength = 3348;

    /// <summary>The spoke dispatch table, thirteen jump addresses.</summary>
    private const uint SpokeJumpTable = 0x482FD0;

    /// <summary>
    /// 13 jump addresses of 4 bytes each: 52 bytes.
    /// </summary>
    private const int SpokeCount = 13;

    /// <summary>The subordinate that copies a dungeon into the level box.</summary>
    private const uint PlacementCall = 0x41454C;

    /// <summary>The placement call's stack arguments.</summary>
    private const int StackArguments = 8;

    /// <summary>
    /// The most instructions walked for one spoke.
    /// </summary>
    private const int MaxStepsPerSpoke = 5000;

    /// <summary>The bytes read for a placement name.</summary>
    private const int MaxNameLength = 16;

    // The register encodings.
    private const int Eax = 0, Ecx = 1, Edx = 2, Ebx = 3, Esi = 6, Edi = 7;

    /// <summary>Every placement, in spoke order then in walk order.</summary>
    public static IReadOnlyList<DungeonPlacement> Read(ExeImage exe)
    {
        var code = exe.Bytes(FunctionStart, FunctionLength).ToArray();
        var jumps = exe.ReaderAt(SpokeJumpTable, SpokeCount * 4);
        var placements = new List<DungeonPlacement>();
        // The call sites reached by all spokes. A set counts a call reached by two spokes or two
        // arms once.
        var walked = new HashSet<uint>();
        for (var spoke = 0; spoke < SpokeCount; spoke++)
        {
            var entry = jumps.ReadUInt32();
            // Table slots are read in order, so the spoke index is the slot index.
            placements.AddRange(WalkSpoke(exe, code, spoke, entry, walked));
        }

        // Every placement call must be one of those reached; a call the walk
        // misses is a door it did not open.
        var calls = CallSitesOfPlacementCall(code);
        // The test holds both ways: it also fails when the walk records a site the linear decode
        // does not.
        if (!walked.SetEquals(calls))
        {
            throw new ContentFormatException(
                $"deep6.exe: {calls.Count} placement calls in LoadSpokeSegment_ but the walk reached {walked.Count}");
        }

        return placements;
    }

    /// <summary>
    /// One spoke's code, walked from its entry. A conditional branch is
    /// walked on both arms, each with its own copy of the machine.
    /// </summary>
    private static List<DungeonPlacement> WalkSpoke(
        ExeImage exe, byte[] code, int spoke, uint entry, HashSet<uint> callSites)
    {
        var placements = new List<DungeonPlacement>();
        // An address is decoded at most once per spoke. An arm that reaches an address already
        // walked stops there with its state dropped, which ends loops.
        var walkedArms = new HashSet<uint>();
        // Depth-first: each arm follows its fall-through first, and pushed branch targets are
        // taken last-in first-out.
        var branches = new Stack<(uint Next, Machine State)>();
        branches.Push((entry, new Machine()));

        // The step limit counts every arm of the spoke together, not each arm alone.
        var steps = 0;
        while (branches.Count > 0)
        {
            var (next, machine) = branches.Pop();
            while (walkedArms.Add(next))
            {
                // Checked before decoding, so the span offset below is never negative or past the
                // copy.
                if (++steps > MaxStepsPerSpoke
                    || next < FunctionStart
                    || next >= FunctionStart + FunctionLength)
                {
                    throw new ContentFormatException(
                        $"deep6.exe: spoke {spoke} walk left LoadSpokeSegment_ at 0x{next:X}");
                }

                var instruction = X86Subset.Decode(
                    code.AsSpan((int)(next - FunctionStart)), next);
                var fallThrough = next + (uint)instruction.Length;
                // A conditional branch falls through here. Its target is walked later from the
                // stack.
                var follow = instruction.Effect == X86Effect.Jump
                    ? instruction.Target
                    : fallThrough;

                // The placement is read before Apply, because applying a call clears the pushed
                // arguments, the registers and the latched name.
                if (instruction.Effect == X86Effect.Call && instruction.Target == PlacementCall)
                {
                    callSites.Add(next);
                    placements.Add(machine.PlacementAtCall(exe, spoke));
                }

                if (machine.Apply(instruction))
                {
                    break;
                }

                if (instruction.Effect == X86Effect.Branch)
                {
                    // Each arm gets its own copy, so one arm's pushes and loads never reach the
                    // other.
                    branches.Push((instruction.Target, machine.Copy()));
                }

                next = follow;
            }
        }

        return placements;
    }

    /// <summary>Every <c>call PlacementCall</c> in the function, found by decoding from its start.</summary>
    private static HashSet<uint> CallSitesOfPlacementCall(byte[] code)
    {
        var sites = new HashSet<uint>();
        // Each instruction is taken to start where the previous one ends.
        for (var addr = FunctionStart; addr < FunctionStart + FunctionLength;)
        {
            var instruction = X86Subset.Decode(
                code.AsSpan((int)(addr - FunctionStart)), addr);
            if (instruction.Effect == X86Effect.Call && instruction.Target == PlacementCall)
            {
                sites.Add(addr);
            }

            addr += (uint)instruction.Length;
        }

        return sites;
    }

    private sealed class Machine
    {
        /// <summary>
        /// Indexed by register encoding 0–7. Null means the value is not a known constant.
        /// </summary>
        private readonly int?[] _registers = new int?[8];
        /// <summary>
        /// Unknown pushes are kept as null, so the stack depth stays right.
        /// </summary>
        private readonly List<int?> _pushed = [];

        /// <summary>The name's source, latched by the first string move.</summary>
        private uint? _copySource;

        public Machine Copy()
        {
            var copy = new Machine { _copySource = _copySource };
            Array.Copy(_registers, copy._registers, _registers.Length);
            copy._pushed.AddRange(_pushed);
            return copy;
        }

        /// <summary>
        /// Applies the instruction's effect; <see langword="true"/> when the
        /// walk stops here.
        /// </summary>
        public bool Apply(X86Instruction instruction)
        {
            switch (instruction.Effect)
            {
                case X86Effect.Clobbers:
                    // Masking to 0–7 keeps any encoding inside the register array.
                    _registers[instruction.Register & 7] = null;
                    break;

                // mul, div and rdtsc rewrite eax and edx.
                case X86Effect.ClobbersAccumulator:
                    _registers[0] = null;
                    _registers[2] = null;
                    break;

                case X86Effect.PushConstant:
                    _pushed.Add(instruction.Value);
                    break;

                case X86Effect.PushRegister:
                    // A register outside the eight still takes a slot, as unknown.
                    _pushed.Add(instruction.Register >= 8
                        ? null
                        : _registers[instruction.Register]);
                    break;

                case X86Effect.PopRegister:
                    // Popping an empty stack gives an unknown value rather than failing.
                    _registers[instruction.Register] = _pushed.Count > 0
                        ? _pushed[^1]
                        : null;
                    if (_pushed.Count > 0)
                    {
                        _pushed.RemoveAt(_pushed.Count - 1);
                    }

                    break;

                case X86Effect.LoadConstant:
                    _registers[instruction.Register] = instruction.Value;
                    // A constant load into esi clears the latch, so the next string move latches
                    // the new address.
                    _copySource = instruction.Register == Esi
                        ? null
                        : _copySource;
                    break;

                case X86Effect.CopyRegister:
                    _registers[instruction.Register] = _registers[instruction.Source];
                    break;

                case X86Effect.StringMove:
                    CopyString(instruction.Value);
                    break;

                case X86Effect.Call:
                    ForgetAfterCall();
                    break;

                case X86Effect.Stop:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The placement from the eight arguments pushed last, the first
        /// pushed on top, with the footprint's corner in ebx and ecx and the
        /// name at the latched source.
        /// </summary>
        public DungeonPlacement PlacementAtCall(ExeImage exe, int spoke)
        {
            // Both checks come before any value is tested, so a missing argument and an unknown
            // one give different errors.
            if (_pushed.Count < StackArguments || _copySource is not { } source)
            {
                throw new ContentFormatException(
                    $"deep6.exe: spoke {spoke}: a placement call without its arguments");
            }

            // TakeLast then Reverse puts the last push first. For example, with pushes p1…p10,
            // arguments[0] is p10 (tiles wide) and arguments[7] is p3 (streamed). p1 and p2 are
            // ignored.
            var arguments = _pushed.TakeLast(StackArguments).Reverse()
                .Select(v => Known(v, spoke)).ToArray();
            return new DungeonPlacement(
                spoke,
                ReadName(exe, source, spoke),
                Known(_registers[Ebx], spoke),
                Known(_registers[Ecx], spoke),
                arguments[0], arguments[1], arguments[2], arguments[3],
                arguments[4], arguments[5], arguments[6],
                arguments[7] != 0);
        }

        /// <summary>
        /// A string move from esi to edi. The first move's source is latched
        /// as the name's; esi advances and edi is forgotten.
        /// </summary>
        private void CopyString(int size)
        {
            // Only the first move with a known esi latches; a move from an unknown esi leaves the
            // latch open.
            _copySource ??= _registers[Esi] is { } source ? (uint)source : null;

            if (_registers[Esi] is { } e)
            {
                _registers[Esi] = e + size;
            }

            _registers[Edi] = null;
        }

        /// <summary>
        /// A call consumes its stack arguments and may clobber the rest.
        /// </summary>
        private void ForgetAfterCall()
        {
            // Because the latch is cleared too, each placement's name must be copied after the
            // previous call.
            _pushed.Clear();
            Array.Clear(_registers);
            _copySource = null;
        }

        private static int Known(int? value, int spoke) => value
            ?? throw new ContentFormatException(
                $"deep6.exe: spoke {spoke}: a placement argument is not a constant");
    }

    /// <summary>
    /// A placement name's bytes in the executable: an ASCII file name,
    /// nul-terminated within the bytes read.
    /// </summary>
    private static string ReadName(ExeImage exe, uint address, int spoke)
    {
        var bytes = exe.Bytes(address, MaxNameLength);
        // The nul must fall within the 16 bytes read, so a name is at most 15 characters. A nul at
        // index 0 or no nul gives an empty name, which is rejected.
        var nul = bytes.IndexOf((byte)0);
        var name = nul > 0 ? Encoding.ASCII.GetString(bytes[..nul]) : "";
        // Only ASCII letters and digits pass; a dot or underscore fails the read.
        if (name.Length == 0 || !name.All(char.IsAsciiLetterOrDigit))
        {
            throw new ContentFormatException(
                $"deep6.exe: spoke {spoke}: the level name at 0x{address:X} is not a file name");
        }

        return name;
    }
}
