using QUAVIRA.Content;
using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Textures;

namespace QUAVIRA.Runner.Assets;

/// <summary>
/// Which moving texture sheets a model wears: read from the executable's model name table, plus a fixed list of
/// effect models.
/// </summary>
public sealed class ModelTextureAnimations
{
    IGameFiles _files;
    const string Executable = "deep6.exe";
    public const string SetFolder = "efxgfx/";
    /// <summary>Model path → (texture-animation bank file, slot), from the name table's extension entries.</summary>
    Dictionary<string, List<(string File, int Slot)>>? _byModel;
    /// <summary>
    /// Keyed by sheet file, ignoring case. A missing file caches null, so it is not looked up
    /// again.
    /// </summary>
    readonly Dictionary<string, AnimatedTextureSet?> _sets;

    public ModelTextureAnimations(IGameFiles files)
    {
        _files = files;
        _sets = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The sets a model file is baked to animate, by slot; empty when it animates nothing.</summary>
    public IReadOnlyList<AnimatedSlot> Of(string modelPath)
    {
        // The table is read on the first query and then kept.
        _byModel ??= Read();
        // Backslashes become slashes. Sheets whose file is missing are left out, so the result may
        // be shorter than the table lists.
        if (!_byModel.TryGetValue(modelPath.Replace('\\', '/'), out var wanted))
            return [];

        var result = new List<AnimatedSlot>();
        foreach ((string File, int Slot) in wanted)
            if (Set(File) is { } set)
                result.Add(new(Slot, set));
        return result;
    }

    AnimatedTextureSet? Set(string file)
    {
        if (!_sets.TryGetValue(file, out AnimatedTextureSet? set))
        {
            string path = SetFolder + file;
            set = _files.Exists(path) ? AnimatedTextureSet.Read(_files.Read(path)) : null;
            _sets[file] = set;
        }

        return set;
    }

    Dictionary<string, List<(string File, int Slot)>> Read()
    {
        var byModel = new Dictionary<string, List<(string File, int Slot)>>(StringComparer.OrdinalIgnoreCase);
        // Effect models go in first. TryAdd never replaces an existing entry, so they win, and a
        // name seen twice keeps its first entry.
        foreach ((string model, var sets) in EffectSets)
            byModel[model] = [.. sets.Select((@set, slot) => (@set, slot))];

        // Without the executable, only the effect list is known.
        if (!_files.Exists(Executable))
            return byModel;

        ModelNameTables tables = ModelNameTablesReader.Read(ExeImage.Open(_files.Read(Executable)));
        foreach (ModelNameEntry t in tables.Items)
            Add("item/", t);
        foreach (ModelNameEntry t in tables.Props)
            Add("prop/", t);
        for (int m = 0; m < tables.Monsters.Count; m++)
            Add(m < 17 ? "pc/" : "monster/", tables.Monsters[m].Model);
        return byModel;

        void Add(string folder, ModelNameEntry entry)
        {
            var wanted = new List<(string File, int Slot)>();
            int e = entry.FirstExtension;
            // An extension chain ends at index 0, so entry 0 is never followed.
            while (e != 0)
            {
                if (tables.Extensions[e].Kind == ModelExtensionKind.AnimatedTexture)
                    wanted.Add((tables.Extensions[e].FileName, (int)tables.Extensions[e].Value));
                e = tables.Extensions[e].Next;
            }
            if (wanted.Count > 0 && entry.FileName.Length > 0)
                byModel.TryAdd("models/" + folder + entry.FileName, wanted);
        }
    }

    /// <summary>
    /// The effect models handed a moving sheet outright, each listing its sheets in slot order.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> EffectSets { get; } = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["models/efx/burnhoop.mdl"] = ["burn.ant"],
        ["models/efx/burncoll.mdl"] = ["burn.ant"],   // the fire-ring shares the burn sheet
        ["models/efx/c-sphere.mdl"] = ["comet.ant"],
        ["models/efx/eyeball.mdl"] = ["eyeblink.ant"],
        ["models/efx/fireball.mdl"] = ["fireball.ant"],
        ["models/efx/firebomb.mdl"] = ["firebomb.ant"],
        ["models/efx/meteor.mdl"] = ["gfire.ant"],
        ["models/efx/iceball.mdl"] = ["ispray.ant", "iceball.ant"],
        ["models/efx/bbath.mdl"] = ["bbath.ant"],
    };
}
