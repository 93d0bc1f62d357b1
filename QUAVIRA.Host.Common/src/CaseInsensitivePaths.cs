namespace QUAVIRA.Host.Common;

/// <summary>
/// The original's files found whatever the case of their names: the game names its files in one case and
/// the install (a copy from a CD, an unpacked archive) may hold them in another, which a case-sensitive
/// disk tells apart. Each part of a path is taken as written where the disk has it so, and otherwise as the
/// one entry of its folder that differs from it only in case.
/// </summary>
public sealed class CaseInsensitivePaths
{
    /// <summary>The paths of the disk the program runs on.</summary>
    public static CaseInsensitivePaths Disk { get; } = new();

    /// <summary>The file a path names, as the disk spells it; null when there is none in any case.</summary>
    public string? FindFile(string path) => File.Exists(path) ? path : Find(path, file: true);

    /// <summary>The folder a path names, as the disk spells it; null when there is none in any case.</summary>
    public string? FindFolder(string path) => Directory.Exists(path) ? path : Find(path, file: false);

    /// <summary>
    /// Where to write the file a path names: the file already there in whatever case, else the name as
    /// given in its folder as the disk spells that folder.
    /// </summary>
    public string ForWriting(string path)
    {
        if (FindFile(path) is { } existing)
            return existing;
        string? folder = Path.GetDirectoryName(path);
        // A bare name, or a folder found in no case, is written as given.
        return string.IsNullOrEmpty(folder) || FindFolder(folder) is not { } onDisk
            ? path
            : Path.Combine(onDisk, Path.GetFileName(path));
    }

    /// <summary>The path rebuilt part by part from the entries of each folder, the last part a file or a folder.</summary>
    private static string? Find(string path, bool file)
    {
        string? parent = Path.GetDirectoryName(path);
        string name = Path.GetFileName(path);
        // A root, or a name that ends in a separator, has nothing left to match.
        if (name.Length == 0)
            return file ? null : Directory.Exists(path) ? path : null;
        string folder = string.IsNullOrEmpty(parent) ? "." : Directory.Exists(parent) ? parent : Find(parent, file: false) ?? "";
        if (folder.Length == 0)
            return null;
        string exact = Path.Combine(folder, name);
        if (file ? File.Exists(exact) : Directory.Exists(exact))
            return string.IsNullOrEmpty(parent) ? name : exact;
        // The first entry in the folder's own order that matches wins, where two differ only in case.
        string? found = (file ? Directory.EnumerateFiles(folder) : Directory.EnumerateDirectories(folder))
            .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase));
        return found is null ? null : string.IsNullOrEmpty(parent) ? Path.GetFileName(found) : found;
    }
}
