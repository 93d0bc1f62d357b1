using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// <summary>The texture update an animated prop asks for.</summary>
public interface IPropAnimationSeams
{
   void UpdateTextures(WorldObject textured);
}
