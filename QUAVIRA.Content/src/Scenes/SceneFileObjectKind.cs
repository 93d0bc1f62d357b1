using System.Buffers.Binary;

namespace QUAVIRA.Content.Scenes;

/// <summary>The category a scene-entry block declares.</summary>
public enum SceneFileObjectKind
{
    /// <summary>
    /// Values are explicit from 0 to 4, and the default value is Creature.
    /// </summary>
    Creature = 0,
    Prop = 1,
    Item = 2,
    Effect = 3,
    Other = 4,
}
