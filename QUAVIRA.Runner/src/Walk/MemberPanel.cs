namespace QUAVIRA.Runner.Walk;

/// <summary>One status-panel row: a party member's name, current and maximum hit points, fight mode,
/// whether it is steered, and its readied item. The portrait, mana and second-bar values have defaults
/// (portrait, dead portrait and slot -1), so a row built from the first six values stays valid.</summary>
public sealed record MemberPanel(
	string Name,
	int HitPoints,
	int MaxHitPoints,
	bool FightMode,
	bool Steered,
	string ReadiedItem = "")
{
	/// <summary>
	/// Portrait, DeadPortrait and Slot default to -1 so that a row built from the six constructor
	/// values shows no portrait and no slot rather than index zero.
	/// </summary>
	public int Portrait { get; init; } = -1;
	public int Mana { get; init; }
	public int MaxMana { get; init; }
	public int SecondBar { get; init; }
	public int SecondBarMost { get; init; }
	public int DeadPortrait { get; init; } = -1;
	public int Slot { get; init; } = -1;
	public bool Column { get; init; }
	/// <summary>
	/// Values defaults to PanelValues.Empty, so a row built without it still carries values.
	/// </summary>
	public PanelValues Values { get; init; } = PanelValues.Empty;
}
