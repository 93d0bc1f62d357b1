using System.Reflection;

namespace QUAVIRA.Host.Common;

/// <summary>The hosts' one account of their own version. The resource data carries the
/// game's own version line; the about surface and the launcher's splash carry this.</summary>
public static class ProductVersion
{
    /// <summary>The product's name.</summary>
    public const string Name = "Wizards & Warriors Enhanced";
    /// <summary>The assembly's informational version, or "unknown" when there is none.</summary>
    public static string Text { get; } =
        typeof(ProductVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "unknown";
    /// <summary>The full name round its version.</summary>
    public static string Line => Name + " " + Text;
    /// <summary>The short sha the build recorded, or "unknown" when it wasn't baked in.</summary>
    public static string Commit { get; } =
        typeof(ProductVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "Commit")?.Value is { Length: > 0 } commit ? commit : "unknown";
}
