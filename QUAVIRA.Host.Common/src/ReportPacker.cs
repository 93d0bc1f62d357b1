using System.Globalization;
using System.IO.Compression;

namespace QUAVIRA.Host.Common;

/// <summary>
/// Where problem reports go and how one is packed: a <c>.zip</c> in the <c>reports</c> folder beside the
/// settings file, each entry under the name the report gives it.
/// </summary>
internal static class ReportPacker
{
    public const string FolderName = "reports";

    /// <summary>The reports' folder, beside the settings file as the saves are (spec §4.3).</summary>
    public static string FolderBeside(string settingsPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath)) ?? ".", FolderName);

    /// <summary>Packs the entries into a new report in the reports' folder, named for the moment it is
    /// made; returns its path.</summary>
    public static string Pack(string settingsPath, IEnumerable<(string Name, byte[] Bytes)> entries)
    {
        string folder = FolderBeside(settingsPath);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string path = Path.Combine(folder, $"report-{stamp}.zip");
        // Two reports made within one second are told apart by a count.
        for (int count = 2; File.Exists(path); count++)
            path = Path.Combine(folder, $"report-{stamp}-{count}.zip");
        using var bytes = new MemoryStream();
        // The archive finishes writing only when it is disposed, so the bytes are taken after it.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, contents) in entries)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(contents);
            }
        SafeFile.Write(path, bytes.ToArray(), false, null);
        return path;
    }
}
