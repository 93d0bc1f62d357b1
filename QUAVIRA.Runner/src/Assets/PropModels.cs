using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Records;

namespace QUAVIRA.Runner.Assets;

/// <summary>
/// Which prop models the game engine treats as trees, as floating, or as kept upright.
/// </summary>
/// <remarks>
/// Trees are read from the executable's model name table - each prop entry with an animation extension is one.
/// The other two come from the prop records' second flag word.
/// </remarks>
public sealed class PropModels
{
    IGameFiles _files;
    const string Executable = "deep6.exe";
    const string PropFile = "D6PROP.DAT";
    const string PropFolder = "models/prop/";
    const int FloatBit = 0x20;
    const int YLockBit = 0x04;
    (HashSet<string> Trees, HashSet<string> Floats, HashSet<string> Locked)? _paths;

    public PropModels(IGameFiles files)
    {
        _files = files;
    }

    public bool IsTree(string modelPath) => Paths().Trees.Contains(Normal(modelPath));

    /// <summary>Bit 0x20 of the prop record's second flag word.</summary>
    public bool Floats(string modelPath) => Paths().Floats.Contains(Normal(modelPath));

    /// <summary>Bit 0x04 of the prop record's second flag word.</summary>
    public bool YLocks(string modelPath) => Paths().Locked.Contains(Normal(modelPath));

    static string Normal(string modelPath) => modelPath.Replace('\\', '/');

    (HashSet<string> Trees, HashSet<string> Floats, HashSet<string> Locked) Paths() =>
        _paths ?? Read();

    (HashSet<string> Trees, HashSet<string> Floats, HashSet<string> Locked) Read()
    {
        var trees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var floats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing executable yields empty sets, which are cached so the check runs once.
        if (!_files.Exists(Executable))
            return (_paths = (trees, floats, locked)).Value;

        ModelNameTables tables = ModelNameTablesReader.Read(ExeImage.Open(_files.Read(Executable)));
        foreach (ModelNameEntry t in tables.Props)
        {
            int e = t.FirstExtension;
            while (e != 0)
            {
                // One animation extension is enough to mark a tree. Entries without a file name
                // are never trees.
                if (tables.Extensions[e].Kind == ModelExtensionKind.AnimatedTexture && t.FileName.Length > 0)
                {
                    trees.Add(PropFolder + t.FileName);
                    break;
                }
                e = tables.Extensions[e].Next;
            }
        }
        // The prop file is optional. Records whose Model index is out of range, negative, or
        // nameless are ignored.
        if (_files.Exists(PropFile))
            foreach (PropRecord r in PropDatabase.Parse(_files.Read(PropFile)).Records)
                if ((uint)r.Model < (uint)tables.Props.Count && tables.Props[r.Model].FileName.Length != 0)
                {
                    if ((r.Flags2 & FloatBit) != 0)
                        floats.Add(PropFolder + tables.Props[r.Model].FileName);
                    if ((r.Flags2 & YLockBit) != 0)
                        locked.Add(PropFolder + tables.Props[r.Model].FileName);
                }

        return (_paths = (trees, floats, locked)).Value;
    }
}
