using System;
using System.Collections.Generic;
using System.Numerics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Assets
{
    /// <summary>Math for the flash glows, which draw apart from the scene of the frame they belong to.</summary>
    public static class GlowSprite
    {
        /// <summary>How far toward the eye a glow is pulled.</summary>
        public const float Pull = 1024f;

        /// <summary>The depth at which a glow draws at its listed size; its width is scaled from this against its depth.</summary>
        public const float FixedDepth = 1600f;

        /// <summary>The nearest depth a glow is drawn at.</summary>
        public const float NearestDepth = 32f;

        /// <summary>The glow's own point placed in the eye's frame: its position turned by the rows and moved by the origin.</summary>
        public static Vector3 Place(Vector3 position, SceneMatrix rows, SceneVec3 origin)
            => new(position.X * rows.M11 + position.Y * rows.M21 + position.Z * rows.M31 + origin.X,
                position.X * rows.M12 + position.Y * rows.M22 + position.Z * rows.M32 + origin.Y,
                position.X * rows.M13 + position.Y * rows.M23 + position.Z * rows.M33 + origin.Z);

        /// <summary>The glow moved <see cref="Pull"/> units toward the eye; a glow at the eye stays in place.</summary>
        public static Vector3 Pulled(Vector3 place, Vector3 eye)
        {
            // This points away from the eye, so subtracting it moves the glow toward the eye. A
            // glow nearer than Pull ends up past the eye; at 512 away it lands 512 beyond.
            var towards = place - eye;
            float distance = towards.Length();
            // The zero-distance guard avoids dividing by zero, which would give NaN coordinates.
            return distance <= 0f ? place : place - (towards / distance) * Pull;
        }

        /// <summary>The draw only happens for points ahead of the eye along <paramref name="forward"/>.</summary>
        public static bool InView(Vector3 place, Vector3 eye, Vector3 forward) => Vector3.Dot(place - eye, forward) > 0f;

        /// <summary>A glow's width: the listed size scaled by its depth against the fixed one.</summary>
        public static float Width(float depth, float size) => depth * size / FixedDepth;

        /// <summary>Every visible object's glows that lie ahead of the eye with a clear sight to it, each
        /// pulled toward the eye (no nearer than <see cref="NearestDepth"/>) and sized for its depth.</summary>
        public static void Add(in SceneFrame scene, Vector3 eye, Vector3 forward,
            Func<int, IReadOnlyList<ModelGlow>> glowsOf, Func<Vector3, bool> blocked, List<SceneSprite> into)
        {
            foreach (var o in scene.ObjectSpan)
            {
                if (!o.Visible) continue;
                foreach (var glow in glowsOf(o.ModelId))
                {
                    var place = Place(glow.Position, o.Orientation, o.Position);
                    // The sight is tested from the glow's own place, before the pull.
                    if (!InView(place, eye, forward) || blocked(place)) continue;
                    var at = Pulled(place, eye);
                    float depth = Vector3.Dot(at - eye, forward);
                    // A pull that would pass the nearest depth stops there, on the line to the eye.
                    if (depth < NearestDepth)
                    {
                        at = eye + (place - eye) * (NearestDepth / Vector3.Dot(place - eye, forward));
                        depth = NearestDepth;
                    }
                    float width = Width(depth, glow.Size);
                    into.Add(new SceneSprite(new SceneVec3(at.X, at.Y, at.Z), SceneSprite.Glow(glow.Picture), 0,
                        width, width, SceneSpriteBlend.ClippedAdditive, 1f));
                }
            }
        }
    }
}
