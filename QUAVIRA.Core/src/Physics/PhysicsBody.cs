namespace QUAVIRA.Core.Physics;

/// <summary>
/// An eased speed, accelerating from <c>From</c> to <c>To</c> over <c>Time</c>
/// and adding up the distance covered.
/// </summary>
public sealed class PhysicsBody
{
    private const uint LastMode = 2u;
    private const float Half = 0.5f;

    public float From;
    public float To;
    /// <summary>How far the body has moved.</summary>
    public float Distance;
    public float Acceleration;
    public float Time;
    public float Direction;
    /// <summary>Current speed.</summary>
    public float Speed;

    private static ReadOnlySpan<float> Profiles =>
    [
        250.0f, 0.0f, 1.0f, 1.0f,
        3.0f, 0.0f, 2.0f, 1.0f,
        10.0f, 0.0f, 1.5f, 1.0f,
        0.0f, 10.0f, 0.75f, 1.0f,
    ];

    /// <summary>
    /// With Direction 0, Distance never changes while stepping.
    /// </summary>
    private static ReadOnlySpan<float> OtherProfile => [250.0f, 0.0f, 1.0f, 0.0f];

    /// <summary>
    /// A body set up from one of the four profiles; any other profile gets
    /// (250, 0, 1, 0).
    /// </summary>
    public static PhysicsBody Initial(int profile)
    {
        ReadOnlySpan<float> p = profile is >= 0 and <= 3
            ? Profiles.Slice(profile * 4, 4)
            : OtherProfile;
        var body = new PhysicsBody { From = p[0], To = p[1], Time = p[2], Direction = p[3] };
        body.Speed = body.From;
        body.Acceleration = (float)(((double)body.To - body.Speed) / body.Time);
        return body;
    }

    public MotionProfile State => new(From, To, Distance, Acceleration, Time, Direction, Speed);

    public void Take(MotionProfile p)
    {
        From = p.From;
        To = p.To;
        Distance = p.Distance;
        Acceleration = p.Acceleration;
        Time = p.Time;
        Direction = p.Direction;
        Speed = p.Speed;
    }

    /// <summary>
    /// Steps the body on by the given seconds. Each time the speed reaches its
    /// target the end points swap and the time left over runs on.
    /// </summary>
    public void Advance(float seconds, uint mode)
    {
        // mode never changes inside the loop. Any mode above 2 leaves the body untouched;
        // otherwise the loop ends only through the return.
        while (mode <= LastMode)
        {
            // Time until Speed reaches To. Example: profile 0 (250 to 0 over 1 s) gives
            // acceleration -250, and stepping 0.4 s leaves speed 150 and adds 80 to Distance.
            double profile = ((double)To - Speed) / Acceleration;
            float time = (float)profile;
            if (profile.Above(seconds))
            {
                double area = Acceleration * (double)Half * ((double)seconds * seconds) + (double)Speed * seconds;
                Speed = (float)((double)Acceleration * seconds + Speed);
                Distance = (float)(area * Direction + Distance);
                return;
            }
            seconds = (float)((double)seconds - time);
            // Reaching a lower target adds that leg's distance and reverses Direction. Reaching a
            // higher target clears Distance instead.
            if (!To.AboveOrEqual(From))
            {
                double half = Acceleration * (double)Half;
                Distance = (float)((half * ((double)time * time) + (double)time * Speed) * Direction + Distance);
                Direction = -Direction;
            }
            else
            {
                Distance = 0.0f;
            }
            float settled = From;
            From = To;
            To = settled;
            Speed = From;
            // The swapped leg runs over the same Time.
            Acceleration = (float)(((double)settled - Speed) / Time);
        }
    }
}
