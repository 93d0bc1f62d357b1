using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The walk's mount-request seams: the riding object's lines go through the world's text feeds
/// and the deeds' own dismount, a sound plays for the mount (<c>SOUND_NONPOSITIONAL_PARTY</c>);
/// the lines are also recorded for the gamer's own trace.
/// </summary>
public sealed class WalkMountRequestSeams(WalkWorld w, WalkDeedSeams deeds) : IMountRequestSeams
{
    /// <summary>Every line the riding object's <c>Text</c> said.</summary>
    public List<(int Member, int Line, string Text)> Lines { get; } = [];

    /// <summary>
    /// The rider's walk ends with the dismount, which is not forced: a held mount keeps its rider.
    /// </summary>
    public void Dismount(int rider, int mount) =>
        w.Deeds.Bookkeeping.Dismount(rider, mount, endWalk: true, forced: false);

    public int AddToMount(int rider, int mount) => deeds.AddToMount(rider, mount);

    public void AdjustRider(int rider, int mount) => deeds.AdjustRider(rider, mount);

    public void EndWalk(int creature) => deeds.EndWalk(creature);

    /// <summary>
    /// Mount sounds play as party sounds with no position.
    /// </summary>
    public void Sound(int sound, int mount) => w.Sounds.Play(sound, SoundPlace.None, mount, default);

    public void Talk(int member, int line, string text)
    {
        // Recorded before the world's talk, in the order the lines were said.
        Lines.Add((member, line, text));
        w.MemberTalk(member, line, text);
    }

    /// <summary>A creature's name to the riding object's lines (`{Name}`); empty before
    /// the wiring of <see cref="WalkWorld.Messages"/>.</summary>
    public string Name(int creature) => w.Messages?.Text.MyName(creature) ?? string.Empty;
}
