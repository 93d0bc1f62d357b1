using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The item changes' seams the walk world answers: the party's ready modes
/// and the acting member.
/// </summary>
public sealed class WalkItemChangeSeams : IItemChangeSeams
{
    private readonly PartyControls _controls;
    private readonly Func<int> _steered;

    public WalkItemChangeSeams(PartyControls controls, Func<int> steered)
    {
        _controls = controls;
        _steered = steered;
    }

    /// <summary>
    /// Fixed at 1 for the single local player.
    /// </summary>
    public int LocalPlayer => 1;

    public int ReadyMode(int member) => _controls.Modes[member];
    public int ReadyData(int member) => _controls.Data[member];

    public void SetReadyMode(int member, int mode, int slot, int needsTarget)
        => _controls.SetReadyMode(member, mode, slot, needsTarget);

    /// <summary>
    /// Read through the delegate on every access, so it follows steering changes.
    /// </summary>
    public int ActiveMember => _steered();

    public void ActionCursor(int member) { }
}
