using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The member's model and how it moves in the party window: the idle set, with now and then a gesture chosen by the member's class and
/// whether it holds a weapon.
/// </summary>
public sealed class MemberModelAnimation
{
    /// <summary>
    /// Indexed by set number. First and Last are frames, both drawn.
    /// </summary>
    private IReadOnlyList<(int First, int Last)> sets;
    private GameRandom random;

    /// <summary>The set the body keeps to between gestures.</summary>
    public const int IdleSet = 47;

    /// <summary>Milliseconds per frame.</summary>
    private const int MsPerFrame = 62;

    /// <summary>A gesture is drawn from this many chances on each check.</summary>
    private const int GestureDraw = 50;

    /// <summary>The draw that starts one.</summary>
    private const int GestureHit = 21;

    /// <summary>What an empty pending set is.</summary>
    private const int NoSet = -1;

    /// <summary>What the first ready slot holds when the hand is empty.</summary>
    private const int BareHand = 56;

    /// <summary>The gesture of classes 1, 2 and 11 when armed.</summary>
    private const int ArmedGesture = 110;

    /// <summary>The gesture of classes 9, 10 and 13 when unarmed.</summary>
    private const int BareGesture = 91;

    /// <summary>Every other case.</summary>
    private const int PlainGesture = 50;

    private int set, nextSet;

    /// <summary>Milliseconds not yet turned into frames.</summary>
    private int time;

    /// <summary>The frame the window draws.</summary>
    private int frame;

    /// <summary>How often a gesture is checked for.</summary>
    private readonly RedrawPace checks;

    /// <summary>Starts on the first frame of the idle set.</summary>
    public MemberModelAnimation(IReadOnlyList<(int First, int Last)> sets, GameRandom random)
    {
        this.sets = sets;
        this.random = random;
        this.set = IdleSet;
        this.nextSet = NoSet;
        this.frame = FirstOf(this.sets, IdleSet);
        this.checks = new();
    }

    /// <summary>The model's frame.</summary>
    public int Frame
    {
        get { return this.frame; }
    }

    /// <summary>The first frame a set starts at, and 0 for one the list does not have.</summary>
    public static int FirstOf(IReadOnlyList<(int First, int Last)> sets, int set) => set < sets.Count ? sets[set].First : 0;

    /// <summary>
    /// Moves the animation on by <paramref name="ms"/>. While idle, a check may choose a gesture, which starts when the set playing comes
    /// round, after which the body goes back to the idle set. Whether any frame was stepped.
    /// </summary>
    public bool Advance(PartyMember member, int ms)
    {
        checks.Pass(ms);
        // A check is taken first, even while a gesture is playing. A gesture is chosen only in the
        // idle set, and a later hit before it starts chooses again.
        if (this.checks.Take(1) > 0 && this.set == IdleSet && this.random.Next(GestureDraw) == GestureHit)
        {
            bool armed = member.Ready[0] != BareHand;
            bool fighter = member.ClassCode is 1 or 2 or 11;
            bool caster = member.ClassCode is 9 or 10 or 13;
            // Class 2 with a weapon gets ArmedGesture, and class 2 bare-handed gets PlainGesture.
            nextSet = fighter && armed ? ArmedGesture : caster && !armed ? BareGesture : PlainGesture;
        }

        time += ms;
        // Leftover time is carried. 100 ms steps once and keeps 38, and a further 30 makes 68, one
        // more step, keeping 6.
        int steps = time / MsPerFrame;
        time -= steps * MsPerFrame;
        for (int i = 0; i < steps; i++)
        {
            Step();
        }

        return steps > 0;
    }

    private void Step()
    {
        frame++;
        // A set is left only once its last frame has been drawn and passed.
        if (set < sets.Count && frame > sets[set].Last)
        {
            if (nextSet != NoSet)
            {
                set = nextSet;
                // After a gesture goes in, the idle set waits next, so it plays once. When the
                // idle set comes back, nothing waits.
                nextSet = set == IdleSet ? NoSet : IdleSet;
            }

            // With nothing pending, the same set loops from its first frame.
            frame = FirstOf(sets, set);
        }
    }
}
