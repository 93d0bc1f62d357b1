using QUAVIRA.Content;
using QUAVIRA.Content.Records;
using QUAVIRA.Content.Sound;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Runner.Assets;

/// <summary>Mono 16-bit PCM at its own rate — one .wav.</summary>
public sealed record SoundClip(int SampleRate, short[] Samples);

/// <summary>All of a given record's sounds. The records' ids are identifiers into MONSOUND.DAT,
/// which is what the engine's effects (`GameSound_DoEffect`) look up too; the music is the
/// stage folder's track lists (`MusicSystem::Start_Track`).</summary>
public sealed class SoundAssets(IGameFiles files)
{
    private const string ListFile = "MONSOUND.DAT";

    private readonly Dictionary<string, SoundClip?> _clips = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, int> _lengths = [];

    /// <summary>An effect sound's file path under the AKG, or null when the id is unknown.</summary>
    public string? FileOf(int sound)
    {
        // The effect list is read once, on the first lookup. With no MONSOUND.DAT the map is empty
        // and every id is unknown.
        _names ??= ReadList();
        return _names.TryGetValue(sound, out var path) ? path : null;
    }

    /// <summary>An effect sound's clip, or null when its id or file is unknown.</summary>
    public SoundClip? Effect(int sound)
    {
        var path = FileOf(sound);
        return path is null ? null : Clip(path);
    }

    /// <summary>An effect sound's play length in milliseconds (0 when unknown/unreadable) — the
    /// tutorial's sound event waits this long (`Game::Update_TutorialPicAndSoundCues`).</summary>
    public int LengthMs(int sound)
    {
        // An unknown length is cached as 0, the same as a known one.
        if (!_lengths.TryGetValue(sound, out var ms))
        {
            var path = FileOf(sound);
            ms = path is not null && files.Exists(path) ? Length(path) : 0;
            _lengths[sound] = ms;
        }
        return ms;
    }

    private int Length(string path)
    {
        // Only format errors become 0. Any other exception reaches the caller.
        try { return SpeechFiles.PlayMs(files.Read(path)); }
        catch (ContentFormatException) { return 0; }
    }

    private Dictionary<int, string> ReadList()
    {
        var result = new Dictionary<int, string>();
        if (files.Exists(ListFile))
            foreach (var entry in SoundList.Parse(files.Read(ListFile)).Entries) result[entry.Id] = "sounds/" + entry.Name + ".wav";
        return result;
    }

    private Dictionary<int, string>? _names;

    private const string PathsFile = "SSPATH.DAT";

    /// <summary>A track's file path, under the stage folder's music folder as SSPATH names it
    /// (`DA/MUSIC/`, or `M2/` on the level-2 palettes; it may or may not end with a slash).</summary>
    public string MusicFile(int track)
    {
        // The folder is resolved on the first call and reused. Without SSPATH.DAT it falls back to
        // "MUSIC/".
        _musicFolder ??= files.Exists(PathsFile)
            ? SpeechFiles.MusicFolder(files.Read(PathsFile))
            : "MUSIC/";
        return _musicFolder + MusicRules.TrackFiles[track];
    }

    /// <summary>A track's bytes as they are in the AKG — what decides, whether the stage folder has it.</summary>
    public byte[]? MusicBytes(int track)
    {
        // Tracks outside 0–7 return null before the track table is indexed. The bytes are read
        // fresh on every call.
        if (track is < 0 or >= 8 || !files.Exists(MusicFile(track))) return null;
        return files.Read(MusicFile(track));
    }

    private readonly Dictionary<int, int> _musicLengths = [];

    /// <summary>A track's play length in milliseconds (0 when missing or unreadable) — the
    /// source-change rule nulls the next stage's music when either length is unknown.</summary>
    public int MusicLengthMs(int track)
    {
        if (!_musicLengths.TryGetValue(track, out var ms))
        {
            var bytes = MusicBytes(track);
            // A missing track caches 0, so it stays 0 for the rest of the session.
            ms = bytes is null ? 0 : Mp3File.PlayMs(bytes);
            _musicLengths[track] = ms;
        }
        return ms;
    }

    private string? _musicFolder;

    /// <summary>A clip from its file path under the AKG (cached); null when missing or unreadable.</summary>
    public SoundClip? Clip(string path)
    {
        // A failed load is cached as null, so a bad file is not read again.
        if (!_clips.TryGetValue(path, out var clip)) _clips[path] = clip = Load(path);
        return clip;
    }

    private SoundClip? Load(string path)
    {
        if (!files.Exists(path)) return null;
        try
        {
            var wav = WaveFile.Read(files.Read(path));
            // With more than one channel, only the first channel is kept. A stereo clip of 1000
            // frames keeps samples 0, 2, 4 … 1998.
            short[] samples = wav.Format.Channels <= 1
                ? wav.Samples
                : Enumerable.Range(0, wav.FrameCount).Select(i => wav.Samples[i * wav.Format.Channels]).ToArray();
            return new SoundClip(wav.Format.SampleRate, samples);
        }
        catch (ContentFormatException) { return null; }
    }
}
