namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world feedback the marching timer raises.
/// </summary>
public interface IMarchingSeams
{
    /// <summary>Set a member's fade.</summary>
    void SetFade(int member, int direction, sbyte level, sbyte limit, short time);

    /// <summary>Tell the client the member's latch.</summary>
    void LatchTold(int member);

    /// <summary>The member's orders were cleared.</summary>
    void OrdersCleared(int member);
}
