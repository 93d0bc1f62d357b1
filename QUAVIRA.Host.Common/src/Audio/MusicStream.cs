using NLayer;

namespace QUAVIRA.Host.Common.Audio;

/// <summary>One piece rendered from the music track, read back by <see cref="SoundMixer"/>.</summary>
public sealed class MusicStream : IDisposable
{
    /// <summary>
    /// Frames decoded per refill. `_frames` holds one more than this, for the frame carried over
    /// from the last piece, at two floats per frame.
    /// </summary>
    public const int PieceFrames = 4096;

    private readonly MpegFile _file;
    private readonly int _channels;
    private readonly float[] _piece;
    private float[] _frames = new float[(PieceFrames + 1) * 2];
    private int _count;
    private double _position;

    private MusicStream(MpegFile file)
    {
        _file = file;
        // Only the first two channels are mixed, and a mono file is copied to both sides. `_piece`
        // is still sized by the file's own channel count, because `ReadSamples` interleaves every
        // channel.
        _channels = Math.Clamp(file.Channels, 1, 2);
        _piece = new float[PieceFrames * file.Channels];
        SampleRate = file.SampleRate;
    }

    /// <summary>The file's true sample rate; the mixer resamples it to the audio device's.</summary>
    public int SampleRate { get; }

    /// <summary>True once the track has been read through to the end.</summary>
    public bool Ended { get; private set; }

    /// <summary>A track to play, or null if the file will not decode.</summary>
    public static MusicStream? Open(byte[] mp3)
    {
        try
        {
            // The `MemoryStream` wraps the caller's array without copying it, so that array is
            // read for as long as the track plays.
            var file = new MpegFile(new MemoryStream(mp3, writable: false));
            if (file.SampleRate <= 0 || file.Channels <= 0)
            {
                file.Dispose();
                return null;   // a valid trailer with no audio frame behind it
            }
            return new MusicStream(file);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any decoding failure except running out of memory means no track rather than an
            // exception.
            return null;
        }
    }

    /// <summary>
    /// Adds the next piece of the track to <paramref name="stereo"/>, resampled and at
    /// <paramref name="gain"/>; it stops adding once the track has ended.
    /// </summary>
    public void MixInto(Span<float> stereo, int outputRate, float gain)
    {
        // Source frames per output frame; a 44100 track on a 48000 device steps 0.91875.
        double step = SampleRate / (double)outputRate;
        int frame = 0;
        // The `+ 1` leaves a lone trailing float of an odd-length span untouched.
        while (frame + 1 < stereo.Length && !Ended)
        {
            // Interpolation reads frames i and i + 1, so a refill is needed until both are in
            // `_frames`. A step above 1 can need more than one refill.
            while (_position + 1 >= _count && !Ended)
                Refill();
            // Once ended, the rest of `stereo` keeps whatever it already held.
            if (Ended)
                break;
            int i = (int)_position;
            float t = (float)(_position - i);
            stereo[frame] += (_frames[i * 2] * (1 - t) + _frames[(i + 1) * 2] * t) * gain;
            stereo[frame + 1] += (_frames[i * 2 + 1] * (1 - t) + _frames[(i + 1) * 2 + 1] * t) * gain;
            _position += step;
            frame += 2;
        }
    }

    private void Refill()
    {
        // The first refill has no earlier frame to carry.
        int keep = _count > 0 ? 1 : 0;
        if (keep > 0)
        {
            // For example, with `_count` 4097 and `_position` 4096.3, frame 4096 moves to slot 0
            // and `_position` becomes 0.3, so interpolation runs on across the piece boundary.
            int last = Math.Min((int)_position, _count - 1);
            _frames[0] = _frames[last * 2];
            _frames[1] = _frames[last * 2 + 1];
            _position -= last;
        }
        int frames;
        try
        {
            // `ReadSamples` counts samples over all channels; dividing gives whole frames.
            frames = _file.ReadSamples(_piece, 0, _piece.Length) / _file.Channels;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            frames = 0;   // a file that will not decode any further
        }
        if (frames <= 0)
        {
            Ended = true;
            return;
        }
        if (_frames.Length < (keep + frames) * 2)
            Array.Resize(ref _frames, (keep + frames) * 2);
        for (int i = 0; i < frames; i++)
        {
            float left = _piece[i * _file.Channels];
            float right = _channels == 2 ? _piece[i * _file.Channels + 1] : left;
            _frames[(keep + i) * 2] = left;
            _frames[(keep + i) * 2 + 1] = right;
        }
        _count = keep + frames;
    }

    public void Dispose() => _file.Dispose();
}
