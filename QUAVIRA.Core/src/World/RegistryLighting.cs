namespace QUAVIRA.Core.World;

/// <summary>
/// The lighting values read from the registry at default initialization: the
/// adjustment and the card mode flag.
/// </summary>
public readonly record struct RegistryLighting(int Adjust, bool CardMode);
