using System.Collections.Generic;

namespace QUAVIRA.Runner.Menus;

/// <summary>
/// Where this installation keeps things: the game's files and the saves.
/// <see cref="SaveFolder"/> is empty for the saves folder beside the settings.
/// </summary>
public sealed record PathSettings
{
    /// <summary>An explicit installation path, or "" to find one.</summary>
    public string GameFolder { get; init; } = "";

    public string SaveFolder { get; init; } = "";

    public bool SavesInGameFolder { get; init; }

    public string NewGameSave { get; init; } = "";

    /// <summary>Any path may be asked for, so only a missing one is impossible; it is replaced with "".</summary>
    internal PathSettings Validated(List<string> problems) => this with
    {
        GameFolder = GameFolder ?? GameSettings.Replaced(problems, "game folder is null: '' is used", ""),
        SaveFolder = SaveFolder ?? GameSettings.Replaced(problems, "save folder is null: '' is used", ""),
        NewGameSave = NewGameSave ?? GameSettings.Replaced(problems, "new game save is null: '' is used", ""),
    };
}

/// <summary>
/// What the render settings menu shows: render quality 0..2, a resolution,
/// the GPU driver, mip maps (0 off, 1 on), lighting quality (0..1), mip
/// detail (0..2), polygon detail (0..3), texture detail (0..2) and gamma
/// (0..100).
/// </summary>
public sealed record GraphicsSettings
{
    public int Level { get; init; } = 1;

    public int View { get; init; } = 1;

    public int Driver { get; init; }

    public int MipMaps { get; init; } = 1;

    public int Lighting { get; init; }

    public int MipDetail { get; init; } = 1;

    public int PolygonDetail { get; init; } = 2;

    public int TextureDetail { get; init; } = 2;

    public int Gamma { get; init; }

    internal GraphicsSettings Validated(List<string> problems) => this with
    {
        Level = GameSettings.Within(Level, 0, 2, 1, "render quality", problems),
        View = GameSettings.Within(View, 0, 1, 1, "resolution", problems),
        Driver = GameSettings.Within(Driver, 0, 3, 0, "driver", problems),
        MipMaps = GameSettings.Within(MipMaps, 0, 1, 1, "mip maps", problems),
        Lighting = GameSettings.Within(Lighting, 0, 1, 0, "lighting quality", problems),
        MipDetail = GameSettings.Within(MipDetail, 0, 2, 1, "mip detail", problems),
        PolygonDetail = GameSettings.Within(PolygonDetail, 0, 3, 2, "polygon detail", problems),
        TextureDetail = GameSettings.Within(TextureDetail, 0, 2, 2, "texture detail", problems),
        Gamma = GameSettings.Within(Gamma, 0, 100, 0, "gamma", problems),
    };
}

/// <summary>The driver choices offered on this machine.</summary>
public static class GpuDrivers
{
    public static IReadOnlyList<string> On(bool windows) =>
        windows ? ["", "vulkan", "direct3d12"] : ["", "vulkan"];

    public static string Label(string driver) => driver switch
    {
        "" => "Automatic",
        "vulkan" => "Vulkan",
        "direct3d12" => "Direct3D 12",
        _ => driver,
    };
}
