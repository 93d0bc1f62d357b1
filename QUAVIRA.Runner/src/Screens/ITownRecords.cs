namespace QUAVIRA.Runner.Screens;

/// <summary>
/// What the town's hub asks of the game that keeps the party's records: a member's sheet, a
/// member's gold pooled, the party back into the inn.
/// </summary>
public interface ITownRecords
{
    /// <summary>Opens the member's sheet.</summary>
    void MemberSheet(int member);

    /// <summary>Splits the gold on the member's record to the party.</summary>
    void PoolGold(int member);

    /// <summary>Everyone into the inn.</summary>
    void PartyToInn();
}
