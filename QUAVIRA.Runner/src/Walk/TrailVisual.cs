namespace QUAVIRA.Runner.Walk;

/// <summary>How a particle trail shows, read off its <c>Hit</c> byte.</summary>
public static class TrailVisual
{
    /// <summary>Nothing hit yet: the trail is still in flight and its head blazes.</summary>
    public const byte Sparkle = 0;
}
