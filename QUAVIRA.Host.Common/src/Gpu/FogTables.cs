using System.Numerics;

namespace QUAVIRA.Host.Common.Gpu;

// The fog's sixteen-entry table: a changed fog colour is written into it one
// entry at a time, each entry built over four frames, so the change sweeps
// through the table by depth.
internal sealed class FogTables
{
    private readonly Vector4[] _tables = new Vector4[16];

    public Vector4 Table(int t) => _tables[t];

    public const int Colours = 1 << 16;

    // One frame of the ramp's clock, in milliseconds.
    private const uint FrameMs = 45;

    // The most frames one display pass advances the clock by: about six
    // seconds of frames, so a long pause cannot stall the game.
    private const int MostSteps = 128;

    // How far one frame builds the working entry: four frames an entry.
    private const int Quarter = 16384;

    private Vector4 _last;
    private Vector4 _building;
    private Vector4? _next;
    private bool _active;
    private int _table;
    private int _built;
    private uint? _timeMs;

    // Moves the ramp on to a wall time. The first call, a clock that went
    // backwards, or atOnce fills the whole table with the colour at once.
    public void Advance(uint timeMs, Vector4 fog, bool atOnce = false)
    {
        // Any of these three cases drops a ramp in progress and any colour waiting behind it.
        if (_timeMs is not { } then || timeMs < then || atOnce)
        {
            Array.Fill(_tables, fog);
            (_last, _active, _next, _timeMs) = (fog, false, null, timeMs);
            return;
        }
        // A gap of 1000 ms gives 22 frames. The cap drops the rest of a longer gap.
        int frames = (int)Math.Min((timeMs - then) / FrameMs, (uint)MostSteps);
        // The clock moves by whole frames only, so leftover milliseconds carry into the next call.
        _timeMs = then + (uint)frames * FrameMs;
        for (int k = 0; k < frames; k++)
        {
            // The wanted colour is offered every frame, before the step, so it is picked up once
            // the ramp is idle.
            Change(fog);
            Step();
        }
    }

    // A changed colour starts the ramp; one arriving while the ramp still runs
    // waits its turn.
    private void Change(Vector4 wanted)
    {
        if (wanted == _last) return;
        // Only the newest waiting colour is kept.
        if (_active) { _next = wanted; return; }
        (_building, _active, _table, _built) = (wanted, true, 0, 0);
    }

    // One frame of the ramp: the working entry is written once built, and the
    // ramp ends after the last.
    private void Step()
    {
        if (!_active) return;
        // Colours / Quarter gives four frames an entry. Sixteen entries take 64 frames, about 2.9
        // s.
        _built += Quarter;
        if (_built < Colours) return;
        _tables[_table] = _building;
        _built = 0;
        // Once the sixteenth entry is written, the built colour becomes the last one.
        if (++_table < _tables.Length) return;
        (_last, _active) = (_building, false);
        if (_next is { } next)
        {
            _next = null;
            Change(next);
        }
    }

    // The entry being built and how far it has got; -1 when idle.
    public (int Table, Vector4 Entry, int Distance) Building =>
        _active ? (_table, _building, _built) : (-1, default, 0);
}
