/*
 * Holds six-slot, per-member panel state: current mode, data and target, a kept-aside copy,
 * inspect results and steal results. Two panel-wide flags, PanelClear and PanelRefresh, are set by
 * mode changes and by the steal timer. SetReadyMode is the path that changes a mode. Entering
 * inspect or talk from any other mode stores the old one through KeepAside, and GiveBackKeptMode
 * later restores it. ShowStolen starts a steal display, and TickStolen counts it down each frame
 * for the steered member.
 */
using System.Linq;

namespace QUAVIRA.Core.Composition;

// The per-member control fields read by the panel.
public sealed class PartyControls
{
    // No mode data
    public const int NoData = -1;

    // Action modes
    public const int InspectMode = 36;
    public const int StealMode = 34;
    public const int TalkMode = 33;
    public const int UseItemMode = 17;
    public const int FightMode = 21;

    private const int RefreshBoth = 2;
    private const int FallbackMode = 21;
    private const int FallbackTarget = 1;
    private const int ShownMs = 5000;

    public int[] Modes { get; } = new int[6];
    /// <summary>
    /// Data starts at NoData for every member, while Modes and Targets start at 0.
    /// </summary>
    public int[] Data { get; } = Enumerable.Repeat(NoData, 6).ToArray();
    public int[] Targets { get; } = new int[6];
    public int[] SpecialOperations { get; } = new int[6];
    /// <summary>
    /// Every member gets five spell memory entries, each starting at -1.
    /// </summary>
    public int[][] SpellMemory { get; } = Enumerable.Range(0, 6)
        .Select(_ => Enumerable.Repeat(-1, 5).ToArray())
        .ToArray();
    public int[] KeptSpell { get; } = Enumerable.Repeat(-1, 6).ToArray();

    // What each member was looking at when he last did something else
    public int[] KeptModes { get; } = new int[6];
    public int[] KeptData { get; } = new int[6];
    public int[] KeptTargets { get; } = new int[6];

    // What inspect persisted about the member's hand
    public int[] InspectLevel { get; } = new int[6];
    public int[] InspectTrap { get; } = new int[6];
    public int[] InspectTag { get; } = new int[6];
    public int[] DisarmLock { get; } = new int[6];

    public int[] StealSlot { get; } = new int[6];
    public int[] StealData { get; } = new int[6];
    public int[] StealTime { get; } = new int[6];

    public int PanelClear;
    public int PanelRefresh;

    public bool SafeModeOverride;

    /// <summary>
    /// Slot, item and a 5000 ms display timer are recorded for any member, but the panel is cleared
    /// only when that member is the steered one.
    /// </summary>
    public void ShowStolen(int member, int slot, int what, int steered)
    {
        ref int is_ = ref StealSlot[member];
        ref int data = ref StealData[member];
        ref int timer = ref StealTime[member];
        int inventory = slot; int item = what;
        is_ = inventory;
        data = item;
        timer = ShownMs;
        if (member == steered) PanelClear = 1;
    }

    public void TickStolen(int steered, int frameMs)
    {
        // Leaving steal mode cancels the timer without clearing the panel.
        if (Modes[steered] != StealMode)
        {
            StealTime[steered] = 0;
            return;
        }
        // Example: a 5000 ms timer with 16 ms frames drops to 8 after 312 frames. The next frame
        // zeroes it and clears the panel.
        if (StealTime[steered] > frameMs)
        {
            StealTime[steered] -= frameMs;
            return;
        }
        StealTime[steered] = 0;
        PanelClear = 1;
    }

    // Switching into or out of inspect or talk refreshes both panels and keeps
    // the old mode aside; every time a mode is set the panel is cleared,
    // whether or not it changed.
    public void SetReadyMode(int member, int mode, int data, int target)
    {
        if (Modes[member] == InspectMode || mode == InspectMode)
        {
            // Switching directly between inspect and talk skips KeepAside, so the mode stored
            // before either of them survives.
            if (mode == InspectMode && Modes[member] != InspectMode && Modes[member] != TalkMode)
                KeepAside(member);
            PanelRefresh = RefreshBoth;
        }
        if (Modes[member] == TalkMode || mode == TalkMode)
        {
            if (mode == TalkMode && Modes[member] != TalkMode && Modes[member] != InspectMode)
                KeepAside(member);
            PanelRefresh = RefreshBoth;
        }
        Modes[member] = mode;
        Data[member] = data;
        Targets[member] = target;
        PanelClear = 1;
    }

    public void GiveBackKeptMode(int member)
    {
        // A kept mode outside the give-back list, such as talk mode 33, is replaced by mode 21
        // with data 0 and target 1.
        if (!KeptModesGivenBack.Contains(KeptModes[member]))
        {
            KeptData[member] = 0;
            KeptTargets[member] = FallbackTarget;
            KeptModes[member] = FallbackMode;
        }
        SetReadyMode(member, KeptModes[member], KeptData[member], KeptTargets[member]);
    }

    /// <summary>
    /// The only kept modes restored as they were.
    /// </summary>
    private static ReadOnlySpan<int> KeptModesGivenBack =>
        [16, UseItemMode, 31,
            30, 70, StealMode,
            71];

    private void KeepAside(int member)
    {
        KeptModes[member] = Modes[member];
        KeptData[member] = Data[member];
        KeptTargets[member] = Targets[member];
    }
}
