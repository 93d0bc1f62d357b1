namespace QUAVIRA.Core.Scripts;

/// <summary>
/// One timed wait: the member it runs for, its kind, where the script
/// resumes, and the milliseconds still to go.
/// </summary>
public sealed class ScriptWait
{
    public short Member;
    /// <summary>
    /// Frame counts kind 0 down before resuming, resumes kind 1 at once, and resumes no other kind.
    /// </summary>
    public short Kind;
    public short Resume;
    public int MsLeft;
}
