/*
 * Turns a listener and a source position into a pan and a volume on the horizontal X/Z plane.
 * Heading converts a direction into one of 1024 steps. Levels takes the bearing of the source
 * relative to the listener's facing and folds sources behind onto the front half with an extra
 * drop. It then scales volume linearly with the distance past the near radius.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Sound;

public static class SoundPlacement
{
    private const int TurnSteps = 1024;
    private const int QuarterTurn = 256;
    private const int HalfTurn = 512;
    private const int StepMask = TurnSteps - 1;
    private const int AtanScale = 64;
    /// <summary>
    /// Multiplying radians by this gives 65536 per full turn, and dividing by AtanScale brings that
    /// down to 1024 steps.
    /// </summary>
    private const double RadiansToSteps = 10430.37835047045;
    private const float BehindScale = 1f / 256f;
    private const float PanPerStep = 75f / 16f;
    private const float Silence = -10_000f;
    private const float BehindDrop = 1_200f;

    public static int Heading(float x1, float z1, float x2, float z2)
    {
        double dx = (double)x2 - x1;
        double dz = (double)z2 - z1;
        if (dx == 0 && dz == 0)
            return 0;
        double radians = X87.Atan2(dz, dx);
        int steps = X87.Chop(radians * RadiansToSteps) / AtanScale;
        // Mirrors and rotates the angle so that +Z is step 0 and +X is step 256. A point straight
        // along +X gives atan2 0, so the result is (1024 + 256) & 1023 = 256.
        return (TurnSteps - steps + QuarterTurn) & StepMask;
    }

    public static (int Pan, int Volume) Levels(SoundListener listener, Vec3 source, float near, float far)
    {
        if (far == 0f)
            return (0, 0);

        Vec3 ear = listener.Position;
        int facing = Heading(ear.X, ear.Z,
            ear.X + listener.Front.X,
            ear.Z + listener.Front.Z);

        int turn = (Heading(ear.X, ear.Z, source.X, source.Z) - facing) & StepMask;
        // Signed bearing in -511..512, with negative values on one side of the facing.
        if (turn > HalfTurn)
            turn -= TurnSteps;

        float behind = 0f;
        bool isBehind = false;
        // Behind the listener: turn 300 gives over 44 and behind 44/256, then folds to 212, so the
        // pan mirrors a front source while the volume drops.
        if (turn > QuarterTurn)
        {
            int over = turn - QuarterTurn;
            behind = over * BehindScale;
            turn = QuarterTurn - over;
            isBehind = true;
        }
        else if (turn < -QuarterTurn)
        {
            behind = (-turn - QuarterTurn) * BehindScale;
            turn = -HalfTurn - turn;
            isBehind = true;
        }

        int pan = X87.Chop(turn * PanPerStep);
        // A negative far radius keeps the pan but leaves the volume at 0.
        if (far <= 0f)
            return (pan, 0);

        float distance = (float)(VectorMath.Magnitude(VectorMath.Delta(ear, source)) - near);
        if (distance < 0f)
            distance = 0f;
        else if (distance > far)
            distance = far;
        // Example: far 32768 with 16384 units past near gives -5000; a source fully behind (turn
        // 512) loses another 1200.
        int volume = X87.Chop(distance * (double)Silence / far);
        if (isBehind)
            volume -= X87.Chop(behind * (double)BehindDrop);
        return (pan, volume);
    }
}
