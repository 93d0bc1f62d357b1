namespace QUAVIRA.Core.Composition;

using QUAVIRA.Core.Fight;

///<summary>
/// Forwards fight reports to a wrapped log, keeping the most recent ones.
/// </summary>
/// <remarks>
/// The reports go to the wrapped log unchanged, and the latest ones are
/// kept beside them.
/// </remarks>
public sealed class CombatLog : ICombatLog
{
    private ICombatLog _messages;
    /// <summary>
    /// Reports exposes this live queue, not a copy.
    /// </summary>
    private readonly Queue<FightReport> _reports = new();

    private const int MostReports = 64;

    public CombatLog(ICombatLog messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// The kept fight reports, oldest first.
    /// </summary>
    public IReadOnlyCollection<FightReport> Reports => _reports;

    public void Report(in FightReport report)
    {
        // A null wrapped log skips forwarding, but fight reports are still kept.
        _messages?.Report(in report);
        // Dropping the oldest before adding holds the count at most 64.
        if (_reports.Count == MostReports)
        {
            _reports.Dequeue();
        }
        _reports.Enqueue(report);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void Report(in DeedReport report)
    {
        _messages?.Report(in report);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void Report(in SpellReport report)
    {
        _messages?.Report(in report);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void UseReport(int mon, int item, int slot, UseLine line)
    {
        _messages?.UseReport(mon, item, slot, line);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void SpecialDeedReport(int mon, int deed, SpecialDeedLine line)
    {
        _messages?.SpecialDeedReport(mon, deed, line);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void SmashReport(int attacker, int slot)
    {
        _messages?.SmashReport(attacker, slot);
    }

    /// <summary>
    /// Forwards a line, untracked.
    /// </summary>
    public void CastReport(int mon, int target, CastLine line, int spell)
    {
        _messages?.CastReport(mon, target, line, spell);
    }

    /// <summary>
    /// Forwards to the wrapped log.
    /// </summary>
    public void ShowMessages()
    {
        _messages?.ShowMessages();
    }

    /// <summary>
    /// Calls through the interface reach the public members, so fight reports sent that way are
    /// kept too.
    /// </summary>
    void ICombatLog.Report(in FightReport report) => Report(in report);
    void ICombatLog.Report(in DeedReport report) => Report(in report);
    void ICombatLog.Report(in SpellReport report) => Report(in report);
}
