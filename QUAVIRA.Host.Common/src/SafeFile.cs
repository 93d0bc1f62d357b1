namespace QUAVIRA.Host.Common;

/// <summary>
/// A file written so that it is never found half-written: the bytes go to a temporary beside it, which then
/// takes the file's place in one move. The file it replaces can be kept as <c>.bak</c> beside it, the backup
/// <see cref="SettingsFile.Read"/> falls back on (spec §5.5).
/// </summary>
internal static class SafeFile
{
    /// <summary>The ending of the temporary the bytes are written to first.</summary>
    public const string Temporary = ".tmp";

    /// <summary>The ending of the old file kept beside the new one.</summary>
    public const string Backup = ".bak";

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="path"/>, its folder made where it is missing.</summary>
    /// <param name="keepOld">Whether the file there before is kept as <c>path.bak</c>.</param>
    /// <param name="differs">Asked of the old file's path whether it is worth keeping; null keeps any. An
    /// old file not kept leaves the backup already there as it is.</param>
    public static void Write(string path, byte[] bytes, bool keepOld, Func<string, bool>? differs)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } folder)
            Directory.CreateDirectory(folder);
        string temporary = path + Temporary;
        File.WriteAllBytes(temporary, bytes);
        if (keepOld && File.Exists(path) && (differs is null || differs(path)))
            // The old file becomes the backup and the temporary the file, the one replacing the other.
            File.Replace(temporary, path, path + Backup);
        else
            File.Move(temporary, path, overwrite: true);
    }
}
