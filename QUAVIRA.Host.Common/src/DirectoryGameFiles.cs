using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The game files as a plain directory. Names are matched without regard to case; a name that matches
/// nothing is read as given, and so fails as a missing file.
/// </summary>
public sealed class DirectoryGameFiles(string root, CaseInsensitivePaths paths = null) : IGameFiles
{
    private readonly string root = root;
    private readonly CaseInsensitivePaths _paths = paths ?? CaseInsensitivePaths.Disk;

    /// <summary>Whether the path names a file, in any case.</summary>
    public bool Exists(string path) => _paths.FindFile(Path.Combine(root, path)) != null;

    /// <summary>
    /// A missing file throws from File.ReadAllBytes, because OnDisk hands back the path as given.
    /// </summary>
    public byte[] Read(string path) => File.ReadAllBytes(OnDisk(path));

    public Stream Open(string path) => File.OpenRead(OnDisk(path));

    /// <summary>The file on disk for a path, whatever its case; the path as given when nothing matches.</summary>
    private string OnDisk(string path) => _paths.FindFile(Path.Combine(root, path)) ?? Path.Combine(root, path);
}

/// <summary>
/// The save slots as a folder: <c>game00.sav</c> through <c>game06.sav</c>.
/// </summary>
internal sealed class DirectorySaveFolder(string folder, string workFolder = null, CaseInsensitivePaths paths = null) : IPlayerFolder, ISaveFolder
{
    private readonly string folder = folder;
    // Files other than the save slots sit in the work folder, which is the save folder unless one is given.
    private readonly string _work = workFolder ?? folder;
    private readonly CaseInsensitivePaths _paths = paths ?? CaseInsensitivePaths.Disk;

    /// <summary>
    /// A missing slot reads as null rather than throwing, unlike DirectoryGameFiles.Read.
    /// </summary>
    public byte[] Read(int slot) => ReadPath(PathOf(slot));

    /// <summary>
    /// The picture laid into each save that is written; none while this is null.
    /// </summary>
    public byte[] ViewPicture { get; set; }

    public void Write(int slot, byte[] bytes)
    {
        // The property is read once, so the null check and the use see the same picture even if it
        // is set in between.
        byte[] picture = ViewPicture;
        if (picture != null)
            bytes = SavePicture.Laid(bytes, picture);
        SafeFile.Write(_paths.ForWriting(PathOf(slot)), bytes, false, null);
    }

    public DateTime Now => DateTime.Now;

    /// <summary>
    /// The slot written most recently among those present, or null when there is none.
    /// </summary>
    public int? Newest()
    {
        // Slots 0 to 6, keeping only those found on disk in any case.
        List<(int Slot, string Path)> present = Enumerable.Range(0, 7)
            .Select(slot => (slot, Path: _paths.FindFile(PathOf(slot))))
            .Where(slot => slot.Path is not null)
            .ToList();
        // Times are compared in UTC so that a daylight-saving shift cannot reorder slots. On a tie
        // MaxBy keeps the first, which is the lower slot.
        return present.Count == 0 ? null : present.MaxBy(slot => File.GetLastWriteTimeUtc(slot.Path!)).Slot;
    }

    public byte[] ReadFile(string name) => ReadPath(Path.Combine(_work, name));

    public void WriteFile(string name, byte[] bytes) => SafeFile.Write(_paths.ForWriting(Path.Combine(_work, name)), bytes, false, null);

    /// <summary>
    /// Slot numbers are two digits: slot 3 is game03.sav.
    /// </summary>
    private string PathOf(int slot) => Path.Combine(folder, $"game{slot:00}.sav");

    private byte[] ReadPath(string path)
    {
        string disk = _paths.FindFile(path);
        return disk == null ? null : File.ReadAllBytes(disk);
    }
}
