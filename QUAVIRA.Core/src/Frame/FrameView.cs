using QUAVIRA.Core.Camera;

namespace QUAVIRA.Core.Frame;

/// <summary>
/// What the world puts on screen for one draw. <see cref="Camera"/> is the selected
/// view's <see cref="CameraState"/> (which camera renders), <see cref="Member"/> that
/// view's party member, and <see cref="IsMain"/> whether its panel is the main view
/// rather than a non-main placard.
/// </summary>
public readonly record struct FrameView(CameraState Camera, int Member, bool IsMain);
