namespace QUAVIRA.Launcher;

/// <summary>
/// The per-user locations of a Linux machine, and the one place that
/// reads environment variables: the process environment, the account
/// database, the mounts table (everything belongs with the Linux runs,
/// none of it needs a GTK binding or a native library).
/// </summary>
/// <param name="Home">
/// The user's home folder: the account database entry first (the truth
/// when the environment is sparse), then <c>HOME</c>.
/// </param>
/// <param name="Environment">
/// Reads one environment variable, <c>null</c> when it is unset or
/// empty (a seam for the tests).
/// </param>
/// <param name="SubFolders">
/// The folders directly inside a folder (a seam for the tests — the
/// probe steps below a detected location, the crawl steps twice, the
/// mount tops).
/// </param>
/// <param name="MountRoots">
/// The writable mounted folders the crawl goes down from:
/// the folders named in the writable mounts of the system mounts
/// table (<c>/proc/self/mountinfo</c>) that exist — read-only volumes
/// are skipped, and without a readable table the list is empty (a
/// seam for the tests).
/// </param>
public sealed record LinuxPlaces(
    string? Home,
    Func<string, string?> Environment,
    Func<string, IReadOnlyList<string>> SubFolders,
    IReadOnlyList<string> MountRoots);
