using System.Numerics;
using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using SceneGlow = QUAVIRA.HostApi.SceneGlow;

namespace QUAVIRA.Runner.Assets;

/// <summary>One of a model's glows, placed on it.</summary>
/// <param name="Picture">Which point sprite.</param>
/// <param name="Size">How big.</param>
/// <param name="Position">Where on the model.</param>
public readonly record struct ModelGlow(SceneGlow Picture, float Size, Vector3 Position);

/// <summary>Which points a model glows from, read off the game's executable.</summary>
public sealed class ModelGlows
{
    #region This class

    private const string Executable = "deep6.exe";
    private const string PropFolder = "models/prop/";
    private const string MonsterFolder = "models/monster/";
    private const string CharacterFolder = "models/pc/";

    /// <summary>What each particle picture of the glow table is, by its index there.</summary>
    private static readonly IReadOnlyList<SceneGlow> ParticleAlpha = new[]
    {
        SceneGlow.Flash, SceneGlow.Metal1, SceneGlow.Candle1, SceneGlow.Tassle1, SceneGlow.Metal1,
        SceneGlow.Metal1, SceneGlow.Metal1, SceneGlow.Metal1, SceneGlow.Flash, SceneGlow.Flash,
        SceneGlow.Flash, SceneGlow.Flash, SceneGlow.Metal1, SceneGlow.Metal1, SceneGlow.Metal1,
        SceneGlow.Metal1, SceneGlow.Metal1
    };

    private readonly IGameFiles _files;
    private Dictionary<string, IReadOnlyList<ModelGlow>>? _byModel;

    /// <summary>Everything read off one executable, by the model it belongs to.</summary>
    /// <param name="files">Where the models and the executable are to be found.</param>
    public ModelGlows(IGameFiles files) => _files = files;

    /// <summary>Its glows.</summary>
    /// <param name="modelPath">The model's path inside the game's own folders.</param>
    /// <returns>None when there are none; an entry with no known picture is left out.</returns>
    public IReadOnlyList<ModelGlow> Of(string modelPath)
    {
        // The executable is read on the first request only; every later call uses the same table.
        _byModel ??= Read();
        // Backslash paths match their slash form, and the dictionary ignores case.
        return _byModel.TryGetValue(modelPath.Replace('\\', '/'), out IReadOnlyList<ModelGlow>? glows)
            ? glows : Array.Empty<ModelGlow>();
    }

    /// <summary>What point sprite an entry of the glow table means, by its index there.</summary>
    public static SceneGlow? PictureOf(int entry) => entry >= 0 && entry < ParticleAlpha.Count ? ParticleAlpha[entry] : null;

    /// <summary>Its glows by model path, read off the executable.</summary>
    private Dictionary<string, IReadOnlyList<ModelGlow>> Read()
    {
        Dictionary<string, IReadOnlyList<ModelGlow>> byModel = new(StringComparer.OrdinalIgnoreCase);
        // Without the executable no model has glows, and because the empty result is kept it is
        // never looked for again.
        if (!_files.Exists(Executable)) return byModel;
        ExeImage image = ExeImage.Open(_files.Read(Executable));
        ModelNameTables tables = ModelNameTablesReader.Read(image);
        IReadOnlyList<ModelGlowEntry> entries = ModelGlowTableReader.Read(image);
        foreach (ModelNameEntry model in tables.Props) AddModel(PropFolder, model);
        // The first 17 monster entries take their files from the character folder, the rest from
        // the monster folder.
        for (int monster = 0; monster < tables.Monsters.Count; monster++)
            AddModel(monster < 17 ? CharacterFolder : MonsterFolder, tables.Monsters[monster].Model);
        return byModel;

        void AddModel(string folder, ModelNameEntry model)
        {
            // Entries whose picture index falls outside ParticleAlpha are left out rather than
            // failing.
            List<ModelGlow> glows = ModelGlowTableReader
                .Chain(tables.Extensions, entries, model.FirstExtension)
                .Where(g => PictureOf(g.Picture) is not null)
                .Select(g => new ModelGlow(PictureOf(g.Picture)!.Value, g.Size, g.Position))
                .ToList();
            // Models with no glows or no file name get no entry. When two models share a path
            // (ignoring case), the first one read keeps it.
            if (glows.Count > 0 && model.FileName.Length > 0) byModel.TryAdd(folder + model.FileName, glows);
        }
    }

    #endregion
}
