/*
 * Queues interleaved 16-bit samples as they arrive and mixes them out at the output rate,
 * interpolating between neighbouring frames. Add appends after the live span _first.._end, and
 * MixInto consumes from _first, so the two share that span and the fractional read position.
 */
namespace QUAVIRA.Host.Common.Audio;

/// <summary>
/// A sound streamed into while it plays, as a catalogue line is from the speech engine.
/// </summary>
public sealed class StreamedSound
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private short[] _samples;
    private int _first, _end;
    private double _fraction;

    public StreamedSound(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _samples = new short[16384];
    }

    public int QueuedFrames => (_end - _first) / _channels;

    /// <summary>Queues more audio.</summary>
    public void Add(ReadOnlySpan<short> samples)
    {
        if (_end + samples.Length > _samples.Length)
        {
            // With 16384 slots, _first 10000, _end 16000 and 1000 new samples, live is 6000, so
            // the same array is kept and its live span slid to the front.
            int live = _end - _first;
            var bigger = _samples.Length < live + samples.Length
                ? new short[Math.Max(_samples.Length * 2, live + samples.Length)] : _samples;
            Array.Copy(_samples, _first, bigger, 0, live);
            (_samples, _first, _end) = (bigger, 0, live);
        }
        samples.CopyTo(_samples.AsSpan(_end));
        _end += samples.Length;
    }

    /// <summary>Adds the queued audio at <paramref name="gain"/>, resampled to the output rate.</summary>
    public void MixInto(Span<float> stereo, int outputRate, float gain)
    {
        double step = _sampleRate / (double)outputRate;
        // The right sample's offset within a frame, so mono reads its one sample for both sides.
        int playing = _channels - 1;
        for (int frame = 0; frame + 1 < stereo.Length; frame += 2)
        {
            int whole = (int)_fraction;
            int at = _first + whole * _channels;
            _first = at;
            _fraction -= whole;
            // Interpolating needs this frame and the next; without both it stops and resumes here
            // once Add queues more.
            if (_first + 2 * _channels > _end)
                break;   // off the end, for now
            float t = (float)_fraction;
            stereo[frame] += (_samples[_first] * (1 - t)
                + _samples[_first + _channels] * t) * (1f / 32768) * gain;
            stereo[frame + 1] += (_samples[_first + playing] * (1 - t)
                + _samples[_first + _channels + playing] * t) * (1f / 32768) * gain;
            _fraction += step;
        }
    }
}
