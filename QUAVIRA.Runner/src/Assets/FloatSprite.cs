using System.Numerics;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>The float sprites are pulled toward the eye, so they win against near geometry.</summary>
    public static class FloatSprite
    {
        public const float Pull = 1024f;

        /// <summary>The placed sprite with the pull applied; an eye at the place leaves it unchanged.</summary>
        public static Vector3 Pulled(Vector3 sprite, Vector3 place, Vector3 eye)
        {
            var towards = eye - place;
            float distance = towards.Length();
            // The step is Pull / distance × towards, so its length is always Pull. With the eye
            // 2048 away, the sprite moves halfway to it.
            return distance > 0f ? sprite + (Pull / distance) * towards : sprite;
        }
    }
}
