/*
 * Shows what the picked item in pack slot Slot can be given under the chosen service. It shows
 * five offers a page, and clicking one buys it for that item. The constructor fills Offers right
 * away, and every item click buys, then reloads Offers through the same Refresh. Once no offer is
 * left, or the item may no longer be enchanted, the screen waits on Done, and Act then closes it.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The picked item's offerings, five a page: clicking one buys it for the
/// item; Done goes back to the service's list screen for the next item.
/// </summary>
public sealed class EnchantScreen : IListScreen, IBuildingRules
{
	public const int Done = 1;

	private readonly ShopListKind _kind;

	private readonly ShopTrade _trade;

	private const int PerPage = 5;

	public IReadOnlyList<int> Offers { get; private set; } = Array.Empty<int>();


	public int Mode { get; }



	public int Slot { get; }


	public BuildingScreen Screen => _kind.EnchantScreen;


	public bool KeepsMember => true;


	public EnchantScreen(ShopListKind kind, int mode, int slot, ShopTrade trade, TownBuilding building)
	{
		_kind = kind;
		Mode = mode;
		Slot = slot;
		_trade = trade;
		Refresh(building);
	}


	public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
	{
		const int Layout = 37;
		const int Tooltips = 68;
		const int BackButton = 4;
		const int DoneButton = 6;
		const int ExitButton = 7;
		int ball = _kind.BallOf((ShopMode)Mode);
		return new[]
		{
			new BuildingBall(ball, _kind.Operations[ball], _kind.EnchantTexts[0]),
			new BuildingBall(BackButton, Layout, _kind.EnchantTexts[1]),
			new BuildingBall(DoneButton, Tooltips, _kind.EnchantTexts[2]),
			new BuildingBall(ExitButton, Done, _kind.EnchantTexts[3]),
		};
	}


	/// <summary>
	/// Only Done is accepted here; Act does the closing.
	/// </summary>
	public bool Click(TownBuilding building, int operation) => operation == Done;


	public void Act(TownBuilding building, int operation)
	{
		if (operation == Done)
			building.CloseScreen();
	}


	/// <summary>
	/// Yields indexes into Offers rather than offer values: with 12 offers, page 1 gives 5 to 9 and
	/// page 2 gives 10 and 11.
	/// </summary>
	public IReadOnlyList<int> Shown(int page) => Enumerable.Range(0, Offers.Count).Skip(page * PerPage).Take(PerPage).ToList();


	/// <summary>
	/// Integer division truncates toward zero, so 0 offers gives (0 - 1) / 5 = 0, and 10 offers
	/// gives 9 / 5 = 1, which means pages 0 and 1.
	/// </summary>
	public int LastPage() => (Offers.Count - 1) / PerPage;


	public bool ClickItem(TownBuilding building, int entry)
	{
		// A blank place on a short last page has no offer behind it.
		if (entry >= Offers.Count)
			return false;

		int actor = building.Party.Steered;
		PartyMember steered = building.Steered;
		if (_trade.Enchanting.Buy(steered, Slot, Offers[entry], Mode, building.Inventory, n => building.Talk.Button(actor, n)))
		{
			building.ItemPressed(true);
			building.NameItem(steered.Items[Slot], _kind.NameTitle);
		}
		// Runs whether or not the purchase went through, so the list always matches the item's
		// current state.
		Refresh(building);
		if (Offers.Count == 0 || _trade.Enchanting.MayEnchant(steered, steered.Items[Slot].Id, Slot, Mode) <= 0)
			building.Wait(Done);
		// Returns false on every path; any press feedback goes through ItemPressed above.
		return false;
	}


	public void Refresh(TownBuilding building) => Offers = _trade.Enchanting.Offers(building.Steered, building.Steered.Items[Slot].Id, Slot, Mode);
}
