using QUAVIRA.Content;
using QUAVIRA.Content.Movies;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Movies;

/// <summary>The Bink movies: the intro, and the book played for an ending</summary>
public sealed class MoviePlayer : IDisposable
{
    /// <summary>The intro</summary>
    public const string IntroFile = "movie/intro.bik";
    /// <summary>The book; one sound track for each ending</summary>
    public const string EndingFile = "movie/book.bik";
    readonly BinkFile _file;
    readonly BinkVideo _video;
    readonly BinkAudio? _audio;
    /// <summary>
    /// This is an index into the file's tracks, not a track id. It is -1 when no track has the
    /// asked-for id, and then the movie plays without sound.
    /// </summary>
    readonly int _track;
    double _clockMs;
    /// <summary>
    /// Decoded samples pile up here until TakeSound hands them over and empties the list.
    /// </summary>
    readonly List<short> _sound = new();
    MoviePlayer(BinkFile file, BinkTables tables, int trackId)
    {
        _file = file;
        _video = new BinkVideo(file.Width, file.Height, tables, file.What);
        _track = file.Tracks.ToList().FindIndex(t => t.Id == trackId);
        _audio = _track < 0 ? null : new BinkAudio(file.Tracks[_track], file.What);
        Picture = new TextureImage(file.Width, file.Height, new byte[file.Width * file.Height * 4]);
        // Sets the alpha byte of every RGBA pixel to 255, so the picture is opaque even before any
        // frame is decoded.
        for (var i = 3; i < Picture.Rgba.Length; i += 4) Picture.Rgba[i] = 255;
    }
    /// <summary>What the movie looks like now</summary>
    public TextureImage Picture { get; }
    /// <summary>How many frames there are in all</summary>
    public int FrameCount => _file.FrameCount;
    /// <summary>How many have been shown</summary>
    public int Shown { get; private set; }
    /// <summary>Whether the movie has run out, or the file was no use</summary>
    public bool Ended => Shown >= FrameCount || Problem is not null;
    /// <summary>Why the movie will not play, whenever it will not</summary>
    public string? Problem { get; private set; }
    /// <summary>The rate of the sound, for the host to mix it with the rest</summary>
    public int SampleRate => _audio?.SampleRate ?? 0;
    /// <summary>How many channels the sound has</summary>
    public int Channels => _audio?.Channels ?? 0;
    /// <summary>
    /// The intro uses sound track id 0.
    /// </summary>
    public static MoviePlayer? Intro(IGameFiles files, out string? problem) => Open(files, IntroFile, 0, out problem);
    /// <summary>The book for an ending; the endings are numbered 1 to 3 and the tracks 0 to 2</summary>
    public static MoviePlayer? Ending(IGameFiles files, int ending, out string? problem) => Open(files, EndingFile, ending is >= 1 and <= 3 ? ending - 1 : 0, out problem);
    public static MoviePlayer? Open(IGameFiles files, string path, int trackId, out string? problem)
    {
        problem = null;
        // A missing movie gives null and a problem, not an exception.
        if (!files.Exists(path)) { problem = $"{path} is not in the game folder"; return null; }
        BinkFile? file = null;
        try
        {
            // A missing binkw32.dll also arrives as a ContentFormatException. If the tables or the
            // player cannot be made, the catch disposes the file that was already opened.
            file = BinkFile.Open(files.Open(path), path);
            return new MoviePlayer(file, PlayerTables(files), trackId);
        }
        catch (ContentFormatException e) { file?.Dispose(); problem = e.Message; return null; }
    }
    /// <summary>The tables out of RAD's own player, whose bytes are sitting in the game folder</summary>
    public static BinkTables PlayerTables(IGameFiles files)
    {
        if (!files.Exists("binkw32.dll")) throw new ContentFormatException("binkw32.dll (RAD's Bink player, whose tables decode the movies) is not in the game folder");
        return BinkTables.FromPlayer(files.Read("binkw32.dll"));
    }
    /// <summary>Plays on at the rate the file asks for, up to the last frame asked for; whether anything came out</summary>
    public bool Turn(uint ms, int last = int.MaxValue)
    {
        _clockMs += ms;
        // Frame 0 is due at time 0, so one frame more than the elapsed time covers. For example,
        // with dividend 30, divider 1 and 100 ms elapsed, the count is 1 + 3 = 4. It is capped by
        // the frame count and by last.
        var wanted = Math.Min((long)Math.Min(FrameCount, last), 1L + (long)(_clockMs * _file.RateDividend / (1000.0 * _file.RateDivider)));
        // Kept so the turn can tell whether any frame was decoded.
        var shown = Shown;
        try
        {
            // Frames are decoded strictly in order and each only once. After a problem, nothing
            // more is decoded.
            while (Shown < wanted && Problem is null)
            {
                var frame = _file.ReadFrame(Shown);
                _video.Decode(frame.Picture.Span);
                if (_audio is not null) _sound.AddRange(_audio.Decode(frame.Sound[_track].Span));
                Shown++;
            }
        }
        // a frame which the decoder cannot make sense of becomes the reason there is no movie rather than an exception
        catch (Exception e) when (e is ContentFormatException or IndexOutOfRangeException or OverflowException or ArgumentException)
        { Problem = e is ContentFormatException ? e.Message : $"{_file.What}: frame {Shown} is damaged ({e.GetType().Name})"; }
        // With no new frame, the picture is left as it was and the colour conversion is skipped.
        if (Shown == shown) return false;
        BinkColour.ToRgba(_video, Picture.Rgba);
        return true;
    }
    /// <summary>The sound which has come out since the last account</summary>
    public short[] TakeSound() { var s = _sound.ToArray(); _sound.Clear(); return s; }
    public void Dispose() => _file.Dispose();
}
