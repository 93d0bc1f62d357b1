using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Camera
{
    /// <summary>
    /// Where the camera is and how it is turned.
    /// </summary>
    public sealed class CameraState
    {
        public Vec3 Position;
        public Mat3 Orientation;
        public Mat3 View;
        public Vec3 Angles;


        /// <summary>
        /// Copies position, orientation, view and angles from `other`, so both describe one camera.
        /// </summary>
        public void Take(CameraState other)
        {
            Position = other.Position;
            Orientation = other.Orientation;
            View = other.View;
            Angles = other.Angles;
        }
    }
}
