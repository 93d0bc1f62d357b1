using System.Numerics;

namespace QUAVIRA.Content.Bsp;

/// <summary>One entity definition: its class name and key/value pairs.</summary>
public sealed record BspEntity(string ClassName, IReadOnlyDictionary<string, string> Properties);

/// <summary>A light source: position, light level, entity id.</summary>
public sealed record BspLightEntity(Vector3 Origin, int Light, int EntityId);
