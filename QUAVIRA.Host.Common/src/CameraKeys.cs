namespace QUAVIRA.Host.Common;

/// <summary>The keys held for the debug camera during one frame.</summary>
internal readonly record struct CameraKeys(bool Forward, bool Back, bool Left, bool Right, bool Up, bool Down,
    bool TurnLeft, bool TurnRight, bool PitchUp, bool PitchDown, bool Fast, bool Closer, bool Farther,
    bool OrbitLeft, bool OrbitRight);
