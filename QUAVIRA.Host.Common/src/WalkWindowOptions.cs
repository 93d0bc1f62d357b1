using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common;

/// <summary>What the window runs: how long, what is pressed, and which view it opens in.</summary>
internal sealed record WalkWindowOptions(
    uint MaxFrames,
    bool Scripted,
    Func<uint, FrameInput> Script,
    uint DrawEvery,
    FrameTimes? Times,
    uint PressEvery,
    CameraMode StartView,
    bool DebugViews = true,
    bool TacticalPick = true,
    bool LiveClock = false,
    string? ProfileCsv = null
);
