/*
 * Per-frame inputs for ViewCamera: elapsed seconds, running, and camera mode choices.
 */
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Camera
{
    public readonly record struct ViewFrame(float Seconds, bool Run, bool ViewOwnCamera, bool SmartCamera)
    {
    }
}
