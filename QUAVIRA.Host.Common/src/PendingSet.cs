using QUAVIRA.Recording.Marks;

namespace QUAVIRA.Host.Common;

/// <summary>Marks made where the filing had nowhere to go reach the shelf with the first one
/// that can take them -- when it can still use them. A marked file is what the player saw,
/// and a glitch is gone on a second look.</summary>
internal sealed record PendingSet(MarkBook Book, IReadOnlyList<string> Folders)
{
    /// <summary>Takes the marks off the shelf once they are filed.</summary>
    public void Remove()
    {
        // A folder that cannot be deleted stays, and still holding its mark file, it is read again
        // by a later Collect.
        foreach (var folder in Folders)
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
