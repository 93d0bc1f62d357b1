using System.Numerics;

using QUAVIRA.Host.Common.Gpu;
using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common;

/// <summary>
/// A second view of the location for examining it rather than playing it. <see cref="View"/> gives back
/// such a point of view, and <see cref="CameraMode.Free"/> also lets the walk keys drive it as a free camera.
/// </summary>
internal sealed class DebugCamera
{
    // Units per second for flying, radians per second for turning.
    private const float FlySpeed = 2500f;
    /// <summary>
    /// Also the orbit rate of the tactical views, in radians per second.
    /// </summary>
    private const float TurnSpeed = 1.6f;
    /// <summary>The ratio of one wheel notch - a step toward the party is a ratio, never a subtraction.</summary>
    private const float ZoomStep = 1.1f;
    /// <summary>The nearest and farthest the tactical views sit from the party.</summary>
    private const float ClosestRange = 600f;
    private const float FarthestRange = 60000f;
    // How far the behind view and the overhead view tilt down.
    private const float BehindPitch = -0.66f;
    private const float OverheadPitch = -1.5533f;  // ≈ -89°, just short of straight down

    private Vector3 _eye;
    private float _yaw;
    private float _pitch;
    private float _orbit;
    private float _overheadHeight = 7000f;
    private float _behindRange = 4000f;

    public CameraMode Mode { get; private set; }
    public bool TakesWalkKeys => Mode == CameraMode.Free;
    /// <summary>The two modes that look at the party from above - the keys turn them around it and the wheel
    /// sets their distance.</summary>
    public bool IsTactical => Mode is CameraMode.Overhead or CameraMode.Behind;

    public string Label => Mode switch
    {
        CameraMode.Free => "debug camera: free (WASD QE arrows, Shift fast; F7 back to the party's view)",
        CameraMode.Overhead => "tactical: overhead, clicks pick here ([ ] turn, - = or wheel height; F7 back)",
        CameraMode.Behind => "tactical: behind and above, clicks pick here ([ ] turn, - = or wheel distance; F7 back)",
        _ => "",
    };

    public void Select(CameraMode mode, in ViewPoint party)
    {
        // Selecting the current mode again toggles back to the party's view.
        mode = mode == Mode ? CameraMode.Party : mode;  // the same mode again goes back to the party's view
        if (mode == CameraMode.Free)
        {
            _eye = party.Eye;
            float yaw = Heading(in party);
            // The clamp keeps a Y that rounding pushed just past ±1 from turning Asin into NaN.
            float pitch = MathF.Asin(Math.Clamp(party.Forward.Y, -1f, 1f));
            _yaw = yaw;
            _pitch = pitch;  // its own angles, starting out as the party's
        }
        Mode = mode;
    }

    public ViewPoint View(in ViewPoint party, CameraKeys keys, float seconds, float wheel)
    {
        // Notches act as a power, so zoom is always a positive ratio. Two notches toward the party
        // give 1.1^-2 ≈ 0.83. Holding Closer for 0.5 s divides by 2, and Farther for 0.5 s
        // doubles.
        float zoom = MathF.Pow(ZoomStep, -wheel)
            * (keys.Closer ? 1f / (1f + seconds * 2f) : 1f)
            * (keys.Farther ? 1f + seconds * 2f : 1f);
        // Orbit builds up in every mode and is kept across mode changes, so a tactical view comes
        // back turned as it was left.
        _orbit += ((keys.OrbitLeft ? 1f : 0f) - (keys.OrbitRight ? 1f : 0f)) * TurnSpeed * seconds;
        switch (Mode)
        {
            case CameraMode.Free:
            {
                _yaw += ((keys.TurnRight ? 1f : 0f) - (keys.TurnLeft ? 1f : 0f)) * TurnSpeed * seconds;
                // Pitch stays within ±1.55 rad, about ±88.8°.
                _pitch = Math.Clamp(_pitch + ((keys.PitchUp ? 1f : 0f) - (keys.PitchDown ? 1f : 0f)) * TurnSpeed * seconds, -1.55f, 1.55f);
                SceneMatrix rotation = Axes(_yaw, _pitch);
                Vector3 move = Forward(rotation) * Step(keys.Forward, keys.Back) + RightOf(rotation) * Step(keys.Right, keys.Left)
                    + Vector3.UnitY * Step(keys.Up, keys.Down);
                // Fast quadruples the speed: 2500 units/s becomes 10000.
                _eye += move * (FlySpeed * (keys.Fast ? 4f : 1f) * seconds);
                // The free camera keeps the party's zoom, and only its position and angles are its
                // own.
                return new ViewPoint(_eye, rotation, party.Zoom);
            }
            case CameraMode.Overhead:
            {
                // Height scales by the zoom ratio and is then held to 600..60000. The clamp also
                // stops repeated zooming from drifting without limit.
                _overheadHeight = Math.Clamp(_overheadHeight * zoom, ClosestRange, FarthestRange);
                float spin = Heading(in party) + _orbit;
                return new ViewPoint(party.Eye + new Vector3(0f, _overheadHeight, 0f), Axes(spin, OverheadPitch), party.Zoom);
            }
            case CameraMode.Behind:
            {
                _behindRange = Math.Clamp(_behindRange * zoom, ClosestRange, FarthestRange);
                float spin = Heading(in party) + _orbit;  // the party looks along its heading, and behind is its far side
                SceneMatrix rotation = Axes(spin, BehindPitch);
                // Stepping back along the tilted-down ahead puts the eye both behind the party and
                // above it.
                return new ViewPoint(party.Eye - Forward(rotation) * _behindRange, rotation, party.Zoom);
            }
            default:
                // Party mode gives back the party's own view unchanged.
                return party;
        }
    }

    private static float Step(bool plus, bool minus) => (plus ? 1f : 0f) - (minus ? 1f : 0f);

    /// <summary>The view's own heading - around the world's up.</summary>
    private static float Heading(in ViewPoint view) => MathF.Atan2(view.Forward.X, view.Forward.Z);

    /// <summary>The view's axes for a heading and a pitch: right stays level, and up follows from ahead and
    /// right.</summary>
    public static SceneMatrix Axes(float yaw, float pitch)
    {
        Vector3 ahead = new(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
        Vector3 right = new(MathF.Cos(yaw), 0f, -MathF.Sin(yaw));
        Vector3 up = Vector3.Cross(ahead, right);
        // The matrix columns are right, up and ahead. Forward and RightOf read the first and third
        // back out.
        return new SceneMatrix(right.X, up.X, ahead.X, right.Y, up.Y, ahead.Y, right.Z, up.Z, ahead.Z);
    }

    private static Vector3 Forward(SceneMatrix m) => new(m.M13, m.M23, m.M33);
    private static Vector3 RightOf(SceneMatrix m) => new(m.M11, m.M21, m.M31);
}
