namespace QUAVIRA.Core;

/// <summary>
/// The game's sine and cosine tables and the turns built on them. Angles are in turn steps,
/// 1024 to the full turn (256 a quarter turn), and every look-up masks the angle with 1023, so
/// -10 reads step 1014 and 1030 reads step 6. Heading 0 faces +Z and heading 256 faces +X:
/// a point at distance r along heading a is (r·Sine(a), 0, r·Cosine(a)).
/// </summary>
public sealed class TrigTables
{
    /// <summary>Steps in a full turn.</summary>
    private const int Steps = 1024;

    private const int StepMask = Steps - 1;

    /// <summary>One step in radians: 2π / 1024.</summary>
    internal const double RadiansPerStep = Math.PI / 512;

    private readonly float[] _sine = new float[Steps];
    private readonly float[] _cosine = new float[Steps];

    /// <summary>The one set of tables the game builds at start.</summary>
    public static TrigTables Game { get; } = new();

    private TrigTables()
    {
        // Each entry is the sine or cosine of its step, rounded to single precision.
        for (int i = 0; i < Steps; i++)
        {
            _sine[i] = (float)X87.Sin(i * RadiansPerStep);
            _cosine[i] = (float)X87.Cos(i * RadiansPerStep);
        }
    }

    /// <summary>The sine of the angle in steps, read off the table.</summary>
    public float Sine(int angle) => _sine[angle & StepMask];

    /// <summary>The cosine of the angle in steps, read off the table.</summary>
    public float Cosine(int angle) => _cosine[angle & StepMask];

    /// <summary><paramref name="m"/> pitched by the angle about its own X axis.</summary>
    public Mat3 TurnX(Mat3 m, int angle) => Mat3.TurnX(m, Cosine(angle), Sine(angle));

    /// <summary><paramref name="m"/> turned to the heading about its own Y axis.</summary>
    public Mat3 TurnY(Mat3 m, int angle) => Mat3.TurnY(m, Cosine(angle), Sine(angle));

    /// <summary>The bare heading turn: the identity turned about Y.</summary>
    public Mat3 TurnY(int angle) => TurnY(Mat3.Identity, angle);

    /// <summary><paramref name="m"/> rolled by the angle about its own Z axis.</summary>
    public Mat3 TurnZ(Mat3 m, int angle) => Mat3.TurnZ(m, Cosine(angle), Sine(angle));
}
