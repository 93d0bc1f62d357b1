using QUAVIRA.Core.Sound;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Walk;

/// <summary>The music a walk and the menus run: the shuffle's rules, timed by the tracks' play
/// lengths, and the requests they hand the host frame by frame.</summary>
public sealed class MusicSession(Func<int, int> trackMs, bool withMusic)
{
    /// <summary>A session timed by the stage folder's tracks; without music every call passes
    /// untouched and no request is made.</summary>
    public static MusicSession Of(IGameFiles files, bool withMusic) =>
        new(new SoundAssets(files).MusicLengthMs, withMusic);

    /// <summary>The shuffle itself, which a walk pumps with its world.</summary>
    public MusicRules Rules { get; } = new(trackMs) { Enabled = withMusic };

    /// <summary>When given, every request taken that asks for a change is added, in order.</summary>
    public List<MusicRequest>? Record { get; init; }

    public void Start() => Rules.Start();

    public void Stop() => Rules.Stop();

    /// <summary>One step outside the world (the menus, the screens): the shuffle runs on spoke 0
    /// and the request it raised is taken.</summary>
    public MusicRequest Turn(uint ms)
    {
        Rules.Pump((int)ms, false, 0);
        return Take();
    }

    /// <summary>The request for this frame, taken once; with no cue pending it asks for nothing.</summary>
    public MusicRequest Take()
    {
        var cue = Rules.Take();
        var request = new MusicRequest(cue.Action switch
        {
            MusicCueAction.Play => MusicAction.Play,
            MusicCueAction.Stop => MusicAction.Stop,
            _ => MusicAction.None,
        }, cue.Track);
        if (request.Action != MusicAction.None)
        {
            Record?.Add(request);
        }
        return request;
    }
}
