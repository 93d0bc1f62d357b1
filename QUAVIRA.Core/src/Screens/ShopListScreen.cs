/*
 * Runs one shop service as a paged list. In Buy mode the list is the town's stock. Every other
 * mode shows shared list 3, which Refresh rebuilds from the steered member's pack, and
 * _stock.Slots maps each entry to its pack slot. Enchant, bless and uncurse picks are stored in
 * _chosen while the building waits on an operation. Act then consumes the pick: it uncurses the
 * item directly, or opens an EnchantScreen for it.
 */
using QUAVIRA.Core.Characters;

using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// One of a shop's list screens for the chosen service: buy from the
/// town's stock; sell, repair, identify, enchant, bless or uncurse the
/// steered member's pack items. Enchant and bless open the offering screen
/// for the picked item; uncurse works on the picked item directly.
/// </summary>
public sealed class ShopListScreen : IItemScreen, IListScreen, IBuildingRules
{
	public const int Done = 1;

	/// <summary>
	/// Operation waited on after an enchant or bless pick.
	/// </summary>
	public const int ItemChosen = 62;

	/// <summary>
	/// Uncurse waits on its own operation, so Act can tell the two kinds of pick apart.
	/// </summary>
	private const int UncurseChosen = 73;

	private readonly ShopListKind _kind;

	private readonly ShopList _town;

	private readonly ShopStock _stock;

	private readonly ShopTrade _trade;

	/// <summary>
	/// -1 means nothing is picked; otherwise it holds a pack slot, not a list entry.
	/// </summary>
	private int _chosen = -1;


	public ShopMode Mode { get; }


	public BuildingScreen Screen => _kind.Screen;


	public ShopList Items => Mode switch
	{
		ShopMode.Buy => _town,
		_ => _stock.List[3],
	};


	public ShopListScreen(ShopListKind kind, ShopMode mode, ShopList town, ShopStock stock, ShopTrade trade, TownBuilding building)
	{
		_kind = kind;
		Mode = mode;
		_town = town;
		_stock = stock;
		_trade = trade;
		// Filled at once, so Items is already current when the screen first opens.
		Refresh(building);
	}


	public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
	{
		const int Layout = 37;
		const int Tooltips = 68;
		const int BackButton = 4;
		const int DoneButton = 6;
		const int DoneBall = 7;

		int ball = _kind.BallOf(Mode);
		return new[]
		{
			new BuildingBall(ball, _kind.Operations[ball], _kind.Texts[ball]),
			new BuildingBall(BackButton, Layout, _kind.Texts[4]),
			new BuildingBall(DoneButton, Tooltips, _kind.Texts[5]),
			new BuildingBall(DoneBall, Done, _kind.Texts[6]),
		};
	}


	public bool Click(TownBuilding building, int operation) => operation == Done;


	public void Act(TownBuilding building, int operation)
	{
		if (operation == Done)
		{
			building.CloseScreen();
			return;
		}
		// Ignores foreign operations, and also this screen's own operation when nothing is picked.
		if (operation != (Mode == ShopMode.Uncurse ? UncurseChosen : ItemChosen) || _chosen < 0)
			return;

		int slot = _chosen;
		// Cleared before acting, so the same operation arriving again does nothing.
		_chosen = -1;
		if (Mode == ShopMode.Uncurse)
		{
			int actor = building.Party.Steered;
			ShopServices.Uncurse(building.Steered, slot, _trade.Prices, building.Inventory, _trade.Equipment, n => building.Talk.Button(actor, n));
		}
		else
			building.OpenScreen(new EnchantScreen(_kind, (int)Mode, slot, _trade, building));
	}


	public bool ClickItem(TownBuilding building, int entry)
	{
		int actor = building.Party.Steered;
		PartyMember steered = building.Steered;
		// Slots runs parallel to Items, so entry k stands for pack slot slots[k].
		int[] slots = _stock.Slots;
		switch (Mode)
		{
			case ShopMode.Buy:
				return building.ItemPressed(_trade.Buying.Buy(_town, entry, building));
			case ShopMode.Sell:
			{
				bool sold = ShopSelling.Sell(Items, slots, entry, _town, steered, _trade.Prices, _trade.Kinds, building.Inventory, (n, k) => building.Talk.ItemButton(actor, n, k));
				// Selling changes the pack, so the list is rebuilt before the press is reported.
				Refresh(building);
				return building.ItemPressed(sold);
			}
			case ShopMode.Repair:
				return building.ItemPressed(ShopServices.Repair(Items, slots, entry, steered, _trade.Prices, _trade.Kinds, building.Inventory, n => building.Talk.Button(actor, n), (n, k) => building.Talk.ItemButton(actor, n, k)));
			case ShopMode.Identify:
				return building.ItemPressed(ShopServices.Identify(Items, slots, entry, steered, _trade.Prices, building.Inventory, n => building.Talk.Button(actor, n), (n, k) => building.Talk.ItemButton(actor, n, k)));
			case ShopMode.Enchant or ShopMode.Bless:
				// Needs an item in the entry and a positive MayEnchant count, the same test
				// EnchantScreen uses to stay open.
				if (Items.Ids[entry] > 0 && _trade.Enchanting.MayEnchant(steered, Items.Ids[entry], slots[entry], (int)Mode) > 0)
				{
					building.ItemPressed(true);
					Choose(building, slots[entry]);
				}
				// A pick only queues the wait; the item itself is not pressed through this return.
				return false;
			case ShopMode.Uncurse:
				if (Items.Ids[entry] > 0 && steered.Items[slots[entry]].Id != 0)
				{
					building.ItemPressed(true);
					Choose(building, slots[entry]);
				}
				return false;
			default:
				return false;
		}
	}


	private void Choose(TownBuilding building, int slot)
	{
		_chosen = slot;
		building.Wait(Mode == ShopMode.Uncurse ? UncurseChosen : ItemChosen);
	}


	public void Refresh(TownBuilding building)
	{
		PartyMember steered = building.Steered;
		// Buy mode has no case below, so list 3 keeps what it already held.
		ShopList packed = _stock.List[3];
		int[] slots = _stock.Slots;
		switch (Mode)
		{
			case ShopMode.Sell:
				ShopSelling.PackToList(steered, packed, slots, _trade.Kinds);
				break;
			case ShopMode.Repair:
				ShopServices.RepairList(steered, packed, slots, _trade.Kinds);
				break;
			case ShopMode.Identify:
				ShopServices.IdentifyList(steered, packed, slots, _trade.Kinds);
				break;
			case ShopMode.Enchant or ShopMode.Bless:
				ShopServices.EnchantList(steered, packed, slots, _trade.Kinds, _trade.Enchanting, (int)Mode);
				break;
			case ShopMode.Uncurse:
				ShopServices.UncurseList(steered, packed, slots);
				break;
		}
	}
}
