/*
 * Describes a shop building as data, and ModeShop ties it to one town. Open loads that town's
 * stock list from its file, and Close saves the same list under the same name, so Open must come
 * first. Balls builds one button per list operation, then the fixed layout, guild, tooltip and
 * exit buttons. Click speaks the matching line and accepts list operations. Act turns an accepted
 * operation into a ShopListScreen for its mode, or into the guild menu.
 */
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// A shop building whose rules are its stock: its screen, the guild behind
/// its door, the stock file's prefix and first stock, the captions, and
/// the shop lists it opens.
/// </summary>
public sealed record ModeShopKind(BuildingScreen Screen, GuildKind Guild, string FilePrefix, IReadOnlyList<(short Type, int Level)> FirstStock, IReadOnlyList<string> Texts, ShopListKind Lists);

/// <summary>The chosen shop's town, activities and services.</summary>
public sealed class ModeShop : IBuildingRules
{
	private ModeShopKind _kind;

	private int _town;

	private ShopStock _stock;

	private IShopFiles _files;

	private ShopTrade _trade;

	public const int Guild = 56;

	public const int Exit = 20;

	private const int GuildButton = 4;

	private const int ExitButton = 5;

	private const int GuildBall = 5;


	public BuildingScreen Screen => _kind.Screen;


	/// <summary>
	/// _town is used as an index into the shared stock lists, so it must be within List.
	/// </summary>
	public ShopList Stock => _stock.List[_town];


	public string FileName => TownStockFile.Name(_kind.FilePrefix, _town);


	public ModeShop(ModeShopKind kind, int town, ShopStock stock, IShopFiles files, ShopTrade trade)
	{
		_kind = kind;
		_town = town;
		_stock = stock;
		_files = files;
		_trade = trade;
	}


	public void Open() => TownStockFile.Open(Stock, _kind.FirstStock, _files, FileName);


	public void Close() => _files.Save(FileName, Stock);


	public IReadOnlyList<BuildingBall> Balls(TownBuilding building)
	{
		const int Layout = 37;
		const int Tooltips = 68;

		List<BuildingBall> buttons = new();
		// Button i gets Texts[i], and indices 4 to 9 are read below, so Texts needs at least ten
		// entries.
		for (int i = 0; i < _kind.Lists.Operations.Count; i++)
			buttons.Add(new BuildingBall(i, _kind.Lists.Operations[i], _kind.Texts[i]));
		// GuildDoor.Label picks this ball's hint from Texts 5, 8 and 9, using the training state
		// for the building.
		string guildHint = GuildDoor.Label(building, _trade.Training(building), _kind.Guild.Guild,
			new[] { _kind.Texts[5], _kind.Texts[8], _kind.Texts[9] });
		buttons.AddRange(new[]
		{
			new BuildingBall(GuildButton, Layout, _kind.Texts[4]),
			new BuildingBall(GuildBall, Guild, guildHint),
			new BuildingBall(6, Tooltips, _kind.Texts[6]),
			new BuildingBall(7, Exit, _kind.Texts[7]),
		});
		return buttons;
	}


	public bool Click(TownBuilding building, int operation)
	{
		int actor = building.Party.Steered;
		// The operation's position in Operations is also its talk line, so an operation at index 2
		// speaks button 2.
		int kind = Array.IndexOf(_kind.Lists.Operations.ToArray(), operation);
		if (kind >= 0)
		{
			building.Talk.Button(actor, kind);
			return true;
		}
		if (operation == Exit)
		{
			// Exit speaks its line but returns false, so Act is not reached for it.
			building.Talk.Button(actor, ExitButton);
			return false;
		}
		if (operation == Guild)
			return GuildDoor.Click(building, _trade.Training(building), _kind.Guild.Guild, GuildButton);
		return false;
	}


	public void Act(TownBuilding building, int operation)
	{
		// Only operations that ShopListKind maps to a mode open a list screen.
		if (ShopListKind.ModeOf(operation) is { } mode)
		{
			building.OpenScreen(new ShopListScreen(_kind.Lists, mode, Stock, _stock, _trade, building));
			return;
		}
		if (operation == Guild)
			building.OpenScreen(new GuildMenuScreen(_kind.Guild, _town, _stock, _trade));
	}
}
