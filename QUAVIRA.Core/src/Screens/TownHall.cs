using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// summoning.cls's TownHall (townuse.cls p112, legend.bas p681-876): the guildmaster's plaque
/// (first read stmcity1, return stmcity2, stmcity1.htm p640-670). Balls (legend.bas p681-755):
/// 0 News, 1 Bank, 2 Employment, 3 Review, 4 Pool, 5 Exit. Exit is button 20, a no-write exit to
/// Meah (legend.bas DawnExitCondition, p264). News keeps its frame while its item plays: the
/// person's change is an item change on an intact PartyState (p684-693).
/// </summary>
public sealed class TownHall(ShopStock stock, IReadOnlyList<ItemKind> kinds, IReadOnlyList<string> texts) : IBuildingRules
{
    /// <summary>
    /// Operation codes, carried by the balls and passed to Click and Act.
    /// </summary>
    public const int News = 8;
    public const int Bank = 10;
    public const int Employment = 59;
    public const int Exit = 20;
    /// <summary>
    /// Button numbers handed to Talk.Button. They are separate from the operation codes.
    /// </summary>
    private const int NewsButton = 0;
    private const int BankButton = 1;
    private const int ExitButton = 2;
    private const int EmploymentButton = 820;

    public BuildingScreen Screen => BuildingScreen.TownHall;

    /// <summary>
    /// Ball texts take entries 0 to 5. Everything after entry 5 goes to the bank screen, which uses
    /// 13 entries, so the hall needs 19.
    /// </summary>
    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        new(0, News, texts[0]),
        new(1, Bank, texts[1]),
        new(2, Employment, texts[2]),
        new(3, TownBuilding.Review, texts[3]),
        new(4, TownBuilding.Pool, texts[4]),
        new(5, Exit, texts[5]),
    ];

    /// <summary>
    /// Review and Pool never arrive here, because TownBuilding.Press handles them first.
    /// </summary>
    public bool Click(TownBuilding building, int operation)
    {
        int member = building.Party.Steered;
        switch (operation)
        {
            // A press on News keeps its frame while its item plays: the person's change is an item
            // change on an intact PartyState (legend.bas p684-693). One press plays one item.
            case News:
                // Answers at once and returns false, so nothing is parked and Act never sees News.
                building.Talk.Button(member, NewsButton);
                break;
            case Bank:
                // The cashier speaks at the press, and the bank screen opens only after PressMs,
                // in Act.
                building.Talk.Button(member, BankButton); // legend.bas p700
                return true;
            // townuse.cls p112, legend.bas p739-755: the enrage skips the chat.
            case Employment:
                // Parked without a word. Its line comes in Act, after the delay.
                return true;
            case Exit:
                building.Talk.Button(member, ExitButton);
                break;
        }
        // Unknown operations park nothing.
        return false;
    }

    public void Act(TownBuilding building, int operation)
    {
        switch (operation)
        {
            // legend.bas p208-216: the bank panel.
            case Bank:
                // A fresh bank screen opens on each visit and gets the texts from entry 6 on.
                building.OpenScreen(new BankScreen(stock, kinds, [.. texts.Skip(6)]));
                break;
            // Talk.Blocked is set before the button line is queued.
            case Employment:
                // Employment lands on the quest not taken (legend.bas p707-713).
                building.Talk.Blocked = 500;
                building.Talk.Button(building.Party.Steered, EmploymentButton);
                break;
        }
    }
}

/// <summary>bankportal, legend.bas p514-523: the cashier's screen, five balls (deposit,
/// withdraw, review, done and pool) and no read line. Deposit and withdraw open the work
/// screen on their side of the account.</summary>
public sealed class BankScreen(ShopStock stock, IReadOnlyList<ItemKind> kinds,
    IReadOnlyList<string> texts) : IBuildingRules
{
    public const int Deposit = 3;
    public const int Withdraw = 4;
    /// <summary>
    /// Leave has the same value as BankWorkScreen.Done. Both close their screen in Act.
    /// </summary>
    public const int Leave = 1;

    public BuildingScreen Screen => BuildingScreen.Bank;

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        new(0, Deposit, texts[0]),
        new(1, Withdraw, texts[1]),
        new(2, TownBuilding.Review, texts[2]),
        new(3, Leave, texts[3]),
        new(4, TownBuilding.Pool, texts[4]),
    ];

    /// <summary>
    /// All three park for PressMs, and the work happens in Act.
    /// </summary>
    public bool Click(TownBuilding building, int operation) =>
        operation is Leave or Deposit or Withdraw;

    public void Act(TownBuilding building, int operation)
    {
        // bankportal's OLDSTATE: done closes the screen (legend.bas p514-523).
        switch (operation)
        {
            case Leave: building.CloseScreen(); break;
            // The balls' What() is "askaboutdeposit" or "askaboutwithdraw" (legend.bas p521-522).
            case Deposit or Withdraw:
                // The first five texts belong to this screen's balls. Deposit gets texts 5 to 8
                // and withdraw gets texts 9 to 12, which are 11 to 14 and 15 to 18 of the hall's
                // list.
                building.OpenScreen(new BankWorkScreen(operation == Withdraw, stock,
                    kinds, [.. texts.Skip(5).Skip(operation == Withdraw ? 4 : 0).Take(4)],
                    building));
                break;
        }
    }
}

/// <summary>
/// legend.bas p524-550 (GenerateBankOptions, SpendingCleaning, Transferred): on the deposit side
/// the gold bags the steered member holds are this screen's list, on the withdraw side the
/// account parked in bags; a press carries a bag into the account or out again.
/// </summary>
public sealed class BankWorkScreen : IItemScreen, IListScreen, IBuildingRules
{
    // What(0, 5)/What(0, 4): the bank's balls (legend.bas p522).
    public const int DepositBall = 3;
    /// <summary>
    /// Only the ball for this screen's own side is offered.
    /// </summary>
    public const int WithdrawBall = 4;
    public const int Done = 1;

    /// <summary>legend.bas p542's ceiling and p549's most: the account's gold parks in bags of
    /// at most this many, filling the inventory's bags in order.</summary>
    public const int MostInABag = 10000000;

    // str(0, 3, 4): the commit reports (legend.bas p520).
    private const int Deposited = 710;
    private const int Withdrawn = 711;

    /// <summary>welcomenoway: the account's drawings failed where the pack had no slot for a
    /// parked bag (legend.bas p520's nevermind).</summary>
    private const int NoRoom = 909;

    /// <summary>
    /// Every list entry is written with this kind, whichever money item the pack actually holds.
    /// </summary>
    private const int GoldKind = 50;
    /// <summary>
    /// BagsToList scans pack slots 0 to 55.
    /// </summary>
    private const int PackSlots = 56;

    private readonly bool _withdraw;
    private readonly ShopStock _stock;
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly IReadOnlyList<string> _texts;

    public BankWorkScreen(bool withdraw, ShopStock stock, IReadOnlyList<ItemKind> kinds,
        IReadOnlyList<string> texts, TownBuilding building)
    {
        _withdraw = withdraw;
        _stock = stock;
        _kinds = kinds;
        _texts = texts;
        // Filled in the constructor, so the list is ready before the first turn builds the face.
        Refresh(building);
    }

    /// <summary>
    /// Copy the account into the list: the steered member's HallGold, parked in bags the way
    /// Draw's gold bags hold it (legend.bas p549).
    /// </summary>
    public static void AccountToList(PartyMember member, ShopList list, int[] slots)
    {
        list.Clear();
        // Only the deposit side fills slots. On the withdraw side they stay zero, and Withdraw
        // never reads them.
        Array.Clear(slots);
        int gold = member.HallGold;
        // 25,000,000 in the hall becomes bags of 10,000,000, 10,000,000 and 5,000,000. A HallGold
        // of zero or less leaves the list empty.
        for (int i = 0; gold > 0; i++)
        {
            int bag = gold < MostInABag ? gold : MostInABag;
            list.Ids[i] = GoldKind;
            list.Counts[i] = bag;
            // A bag held: the slot's button paints no occupancy shadow (ItemButtonOn's own).
            list.Identified[i] = -1;
            gold -= bag;
        }
    }

    /// <summary>
    /// Copy the steered member's charged gold bags into the list in pack order, slots[] the
    /// inventory slots the entry acts on.
    /// </summary>
    public static void BagsToList(PartyMember member, ShopList list, int[] slots, IReadOnlyList<ItemKind> kinds)
    {
        list.Clear();
        Array.Clear(slots);
        int at = 0;
        for (int slot = 0; slot < PackSlots; slot++)
        {
            var item = member.Items[slot];
            // Skips empty slots, non-money items and bags with no charges.
            if (item.Id is 0 || kinds[item.Id].Category != ItemKind.Gold || item.Charges <= 0)
                continue;
            list.Ids[at] = GoldKind;
            list.Counts[at] = item.Charges;
            // The item is held: the slot's button paints no occupancy shadow (ItemButtonOn's own).
            list.Identified[at] = -1;
            // Entry index maps to pack slot, which is how Deposit finds the bag again.
            slots[at++] = slot;
        }
    }

    public BuildingScreen Screen => _withdraw ? BuildingScreen.Withdraw : BuildingScreen.Deposit;
    /// <summary>
    /// Both sides share the stock's fourth list, and each Refresh rewrites it.
    /// </summary>
    public ShopList Items => _stock.List[3];

    public IReadOnlyList<BuildingBall> Balls(TownBuilding building) =>
    [
        _withdraw ? new BuildingBall(1, WithdrawBall, _texts[0]) : new BuildingBall(0, DepositBall, _texts[0]),
        new(2, TownBuilding.Review, _texts[1]),
        new(3, Done, _texts[2]),
        new(4, TownBuilding.Pool, _texts[3]),
    ];

    /// <summary>
    /// Only Done parks. Item presses come through ClickItem instead.
    /// </summary>
    public bool Click(TownBuilding building, int operation) => operation == Done;

    public void Act(TownBuilding building, int operation)
    {
        // townportal's OLDSTATE (legend.bas p514-523): done closes the window (townportal.rls
        // p225-228).
        if (operation == Done) building.CloseScreen();
    }

    public bool ClickItem(TownBuilding building, int entry)
    {
        int member = building.Party.Steered;
        bool done = _withdraw
            ? Withdraw(Items, entry, building.Steered, building.Inventory, n => building.Talk.Button(member, n))
            : Deposit(Items, _stock.Slots, entry, building.Steered, _kinds, n => building.Talk.Button(member, n));
        // Refreshed after either transfer, so the list again matches the pack or the account.
        Refresh(building);
        return building.ItemPressed(done);
    }

    public void Refresh(TownBuilding building)
    {
        if (_withdraw) AccountToList(building.Steered, Items, _stock.Slots);
        else BagsToList(building.Steered, Items, _stock.Slots, _kinds);
    }

    /// <summary>legend.bas Transferred (p533-537): a click on an entry that is no gold bag
    /// clears the entry and does nothing else.</summary>
    public static bool Deposit(ShopList list, int[] slots, int entry,
        PartyMember member, IReadOnlyList<ItemKind> kinds, Action<int> button)
    {
        int slot = slots[entry];
        // A non-money entry is zeroed and returns false, so no sound plays and the turn counts no
        // item answer.
        if (kinds[list.Ids[entry]].Category != ItemKind.Gold || slot == -1)
        {
            list.Counts[entry] = 0;
            list.Ids[entry] = 0; // legend.bas p536-537
            return false;
        }
        var bag = member.Items[slot];
        // The whole bag moves: a bag of 3,000 adds 3,000 to HallGold and takes 3,000 from Gold.
        int charges = bag.Charges;
        member.HallGold += charges;
        member.Gold -= charges;
        // legend.bas p534-540: the bag gives up its charge; any bag but the first slot's is
        // cleared away.
        bag.Charges = 0;
        // The first slot's bag stays as an empty bag. A bag in any other slot is removed.
        if (slot != 0) bag.Id = 0;
        button(Deposited);
        return true;
    }

    /// <summary>
    /// legend.bas Transferred (p538-542): a gold bag of the account out into the pack, taking
    /// only what the pack has room for. What did not fit keeps its bag and sends NoRoom.
    /// </summary>
    public static bool Withdraw(ShopList list, int entry, PartyMember member, Inventory inventory, Action<int> button)
    {
        if (inventory.Maker.Kinds[list.Ids[entry]].Category != ItemKind.Gold)
        {
            list.Counts[entry] = 0;
            list.Ids[entry] = 0; // legend.bas p536-537
            return false;
        }
        var stack = new InventoryItem();
        // A fresh whole gold item carries the entry's full count into Give. taken is how much of
        // it Give reports placing.
        inventory.Maker.Make(stack, GoldKind, MakeMode.Whole);
        stack.Charges = list.Counts[entry];
        inventory.Give(member, -1, GoldKind, ItemSource.Handed, stack, out int taken); // legend.bas p542
        // Only the taken amount leaves the account. The rest stays in the entry.
        member.HallGold -= taken;
        list.Counts[entry] -= taken;
        if (list.Counts[entry] <= 0) list.Ids[entry] = 0;
        if (taken > 0) button(Withdrawn);
        // Both reports can fire: an entry of 10,000,000 where 4,000,000 fits gives Withdrawn and
        // then NoRoom. The method returns true even when nothing fit, so the press still sounds.
        if (list.Ids[entry] != 0) button(NoRoom);
        return true;
    }
}
