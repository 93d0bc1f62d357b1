using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

/// <summary>
/// One object on the level: a <see cref="WorldObject"/> body with the object's turn, flags, model size and, for an
/// interactive object, its kept item.
/// </summary>
public sealed class LevelObject
{
    private readonly WorldObject _body;

    /// <summary>The object flag marking an item.</summary>
    public const byte ItemFlag = 0x40;

    /// <summary>The prop flag marking a box.</summary>
    public const byte BoxProp = 0x10;

    /// <summary>The prop flag marking a lock.</summary>
    public const byte LockProp = 0x1;

    /// <summary>The extension kind that keeps an item instance.</summary>
    public const int InstanceExtension = 2;

    /// <summary>The object's turn.</summary>
    public Vec3 Turn;

    /// <summary>The object flags.</summary>
    public byte ObjectFlags;

    /// <summary>The prop flags, <see cref="BoxProp"/> and <see cref="LockProp"/>.</summary>
    public byte PropFlags;

    /// <summary>The model's reach.</summary>
    public float ModelReach;

    /// <summary>The model's height.</summary>
    public float ModelHeight;

    /// <summary>The kind of the object's extension, <see cref="InstanceExtension"/> where it keeps an item.</summary>
    public int ExtensionKind;

    /// <summary>The item an interactive object keeps.</summary>
    public InventoryItem Instance;

    /// <summary>Wraps a body, or a new empty one.</summary>
    public LevelObject(WorldObject? body = null) => _body = body ?? new WorldObject();

    /// <summary>The object's place, the body's position.</summary>
    public Vec3 Place
    {
        // Place has no storage of its own; it reads and writes the wrapped body's position.
        get => _body.Position;
        set => _body.Position = value;
    }

    /// <summary>Whether the object is an item.</summary>
    public bool IsItem => (ObjectFlags & ItemFlag) != 0;

    /// <summary>The kept item, non-null only where the extension kind keeps one.</summary>
    public InventoryItem? KeptInstance => ExtensionKind == InstanceExtension ? Instance : null;
}
