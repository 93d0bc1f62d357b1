using System.Numerics;

namespace QUAVIRA.Host.Common.Gpu;

// The world's lanterns: the models a level calls fiery, by name, each a bright
// point whose light falls off by distance.
internal sealed class LightSources(IReadOnlyList<string> modelNames)
{
    // The most lanterns lit at once.
    public const int Most = 16;

    /// <summary>
    /// Caches each model id's answer, so each name is searched only once.
    /// </summary>
    private readonly Dictionary<int, bool> _fiery = [];
    private readonly List<(Vector3 At, float Reach, Vector3 Colour, float Distance)> _found = [];

    // A part the level calls fiery by its own name.
    private static readonly IReadOnlyList<string> Fiery =
    [
        "fire", "torch", "brazier", "candle", "lamp", "lantern",
    ];

    private void Add(Vector3 at, float reach, Vector3 colour, Vector3 eye) =>
        _found.Add((at, reach, colour, Vector3.Distance(at, eye)));

    private bool IsFiery(int modelId)
    {
        if (!_fiery.TryGetValue(modelId, out bool found))
        {
            // Only the file name is tested, so folder names do not count.
            string name = modelId >= 0 && modelId < modelNames.Count ? Path.GetFileName(modelNames[modelId]) : "";
            // The match is on any substring, ignoring case, so "Lamppost" counts.
            found = Fiery.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));
            _fiery[modelId] = found;
        }
        return found;
    }
}
