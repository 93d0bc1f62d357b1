/*
 * Builds the hover texts, button tags and status line for a town building screen from the current
 * party member, the building's rules and the open trade. Of walks every layout element and chooses
 * a text by element command and by the runtime type of the building's rules. Each text is keyed by
 * the command name and the element's position. Most texts are string table entries filled in
 * through F. Counts and prices come from calls into the shop, training, temple and tavern code.
 * Nothing is cached between calls, so each call to Of rebuilds every value from the TownGame and
 * TownBuilding it is given.
 */
using System.Globalization;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

internal static class TownInfoLines
{
    /// <summary>
    /// String table ids for F and s.Text. Several helpers add offsets to some of them: Counted adds
    /// 1 or 2, ListLine adds 2 * mode, GuildLine adds 2 or 3, and BankWorkLine adds 1. The ids next
    /// to these bases are therefore also read.
    /// </summary>
    private const int Selects = 8610;
    private const int PoolTo = 8611;
    private const int Review = 8612;
    private const int HasGold = 8614;
    private const int NoRoom = 8615;
    private const int BuyFor = 8616;
    private const int Rites = 8654;
    private const int StudyGold = 8649;
    private const int RoleGold = 8650;
    private const int HelpWho = 8653;
    private const int Employment = 8627;
    private const int HallEmployment = 8625;
    private const int News = 8624;
    private const int InBank = 8511;
    private const int NoGoldToDeposit = 8509;
    private const int BagsToDeposit = 8510;
    private const int Drunk = 8602;
    private const int Ale = 8603;
    private const int AskFor = 8626;
    private const int NoShip = 8628;
    private const int Ship = 8605;
    private const int NoDonation = 8593;
    private const int Donation = 8594;
    private const int EliteRole = 8645;
    private const int TrainFor = 8646;
    private const int Quests = 8647;
    private const int Specials = 8648;
    private const int BuyOne = 8629;
    private const int BuySome = 8630;
    private const int MayNotUse = 8631;
    private const int MayNotWearA = 8632;
    private const int MayNotWear = 8633;
    private const int SellOne = 8634;
    private const int SellSome = 8635;
    private const int Repaired = 8541;
    private const int RepairFor = 8542;
    private const int Identified = 8544;
    private const int IdentifyFor = 8543;
    private const int Uncursed = 8660;
    private const int UncurseFor = 8661;
    private const int GoldBag = 8537;
    private const int Studying = 8578;
    private const int NoFurther = 8579;
    private const int StudyLevel = 8580;
    private const int Completed = 8581;
    private const int StudyTrait = 8662;
    private const int EnchantWay = 8519;
    private const int BlessWay = 8520;
    private const int EnchantFor = 8521;
    private const int NoEnchant = 8522;
    private const int EnchantGold = 8523;
    private const int NoBlessing = 8586;
    private const int BlessGold = 8587;
    private const int RiteFree = 8589;
    private const int RiteLost = 8655;
    private const int RiteThree = 8590;
    private const int RiteOneTwo = 8591;
    private const int RiteOther = 8592;
    private const int EnchantNames = 9300;
    private const int SellCounts = 8569;
    private const int RepairCounts = 8572;
    private const int IdentifyCounts = 8575;
    private const int EnchantCounts = 8529;
    private const int BlessCounts = 8599;
    private const int UncurseCounts = 8657;
    private const int ListLines = 8553;

    /// <summary>
    /// Operation numbers matched against a ball's Operation in BallLine's switch; Done and Exit
    /// also pick the return and exit texts.
    /// </summary>
    private const int Induct = 2;
    private const int NotAllowed = 3;
    private const int Done = 1;
    private const int BuyBall = 3;
    private const int SellBall = 4;
    private const int RepairBall = 5;
    private const int IdentifyBall = 7;
    private const int NoticeBall = 8;
    private const int WithdrawBall = 10;
    private const int ShipBall = 12;
    private const int Exit = 20;
    private const int RitesBall = 53;
    private const int BlessBall = 54;
    private const int DonateBall = 55;
    private const int GuildBall = 56;
    private const int RoleBall = 57;
    private const int TrainBall = 58;
    private const int QuestBall = 59;
    private const int SpecialsBall = 60;
    private const int EnchantBall = 61;
    private const int DrinkBall = 63;
    private const int ChatBall = 64;
    private const int UncurseBall = 73;

    /// <summary>
    /// ShopEnchanting is compared with EnchantScreen.Mode. EnchantMode and BlessMode are passed to
    /// ShopServices.EnchantList. PackSlots limits pack scans to the first 56 item slots.
    /// DonatedMark and Cursed are bit masks tested against member and item flags.
    /// </summary>
    private const int ShopEnchanting = 4;
    private const int PackSlots = 56;
    private const int EnchantMode = 4;
    private const int BlessMode = 5;
    private const uint DonatedMark = 0x80;
    private const short WearSubclass = 5;
    private const byte Cursed = 2;

    /// <summary>
    /// Indexed by the value from GuildOf, so the order must match it (the armory, the mages' shop, the temple, the pawnshop and the dojo: guilds 0 to 4).
    /// </summary>
    private static ReadOnlySpan<int> GuildLines => [8565, 8525, 8595, 8532, 8500];

    /// <summary>
    /// The panel's picture map gets the dialog entry while a dialog is active. It gets item box
    /// entries only when the rules list items, a shop mode was found and a trade is open.
    /// </summary>
    public static PanelValues Of(TownGame home, TownBuilding b)
    {
        Dictionary<string, string> v = [];
        StringTable s = home.Strings;
        PartyMember m = b.Steered;
        BuildingScreen screen = b.Rules.Screen;
        IReadOnlyList<BuildingBall> balls = b.Rules.Balls(b);
        // The mode comes from the first ball, in list order, whose operation maps to a shop mode.
        // It stays null when none does, which turns off the item hover and item box branches.
        ShopMode? mode = balls.Select(x => ShopListKind.ModeOf(x.Operation)).FirstOrDefault(x => x != null);
        v["infobar"] = b.DefaultLineShown ? Default(home, b, screen, mode, s) : "";
        foreach (ScreenElement e in b.Layout.Elements)
        {
            // Example key: a Ball element whose area starts at left 12, top 40 gets
            // "Ball@12,40.hover". The invariant culture keeps the numbers free of locale
            // formatting. In the Item arm, checks run in order, so bank rules win over item,
            // enchant, role and training rules. Each indexed arm guards the element argument
            // against its list length, except the bank, item and role arms.
            string id = $"{(BuildingCommand)e.Command}@{Number(e.Area.Left)},{Number(e.Area.Top)}.hover", line = (BuildingCommand)e.Command switch
            {
                BuildingCommand.Member => e.Argument < b.Party.Count
                    ? F(s, Selects, b.Party.Members[e.Argument].NameText) : "",
                BuildingCommand.Ball => balls.FirstOrDefault(x => x.Number == e.Argument) is BuildingBall ball
                    ? BallLine(home, b, screen, ball.Operation, s) : "",
                BuildingCommand.Item => b.Rules is BankWorkScreen w
                    ? F(s, 8504, w.Items.Counts[e.Argument])
                    : b.Rules is IItemScreen f && mode is ShopMode md
                        ? ItemLine(home, m, f.Items, e.Argument, md, s)
                    : b.Rules is EnchantScreen en && e.Argument < en.Offers.Count
                        ? EnchantLine(home, m, en, en.Offers[e.Argument], s)
                    : b.Rules is GuildRolesScreen rl ? RoleLine(rl.Training, b.Party.Steered, b.Steered, e.Argument, s)
                    : b.Rules is GuildTrainingScreen tr && e.Argument < tr.Training.Offers.Count
                        ? TrainLine(tr.Training, b.Party.Steered, m, tr.Training.Offers[e.Argument], s)
                    : "",
                BuildingCommand.Patient => b.Rules is RitesScreen r && (uint)e.Argument < (uint)r.Members.Length
                    ? RiteLine(r, e.Argument, s) : "",
                _ => "",
            };
            // Empty texts are not stored, so an element with nothing to say has no key at all
            // rather than an empty value.
            if (line.Length > 0) v[id] = line;
            // A ball's own label is stored under the same key with the ".tag" suffix in place of
            // ".hover".
            if (e.Command == (int)BuildingCommand.Ball && e.Text.Length > 0)
                v[id.Replace(".hover", ".tag", StringComparison.Ordinal)] = e.Text;
        }
        Dictionary<string, IReadOnlyList<PanelPicture>> p = [];
        if (b.Dialog.Active) p["dialog.expanded"] = TownDialogLines.Top;
        if (b.Rules is IItemScreen itemScreen && mode is ShopMode commerceMode
                && home.OpenTrade is ShopTrade trade)
            ItemBoxValues.Add(b, itemScreen, commerceMode, trade, home.Stock.Slots, s,
                home.Content.SpellRows, v, p);
        return new PanelValues { Texts = v, Pictures = p };
    }

    /// <summary>
    /// Order matters: the listed screen groups return a gold line before any rules-type test. Then
    /// come bank work, enchant offers, item lists whose mode is at most Bless, and the five ware
    /// screens with mode 0. Anything left falls back to the plain HasGold line.
    /// </summary>
    private static string Default(TownGame home, TownBuilding b, BuildingScreen screen, ShopMode? mode, StringTable s)
    {
        PartyMember m = b.Steered;
        switch (screen)
        {
            case BuildingScreen.Pub or BuildingScreen.Theatre or BuildingScreen.Museum
                or BuildingScreen.Observatory or BuildingScreen.Shrine:
                return F(s, StudyGold, m.NameText, m.Gold);
            case BuildingScreen.Labyrinth or BuildingScreen.Mountain or BuildingScreen.HulkWreck
                or BuildingScreen.Fawn or BuildingScreen.Academy:
                return F(s, RoleGold, m.NameText, m.Gold);
            case BuildingScreen.Lodge:
                return F(s, HelpWho, m.NameText, m.Gold);
        }
        // Deposit or Withdraw screens whose rules are not BankWorkScreen fall through to the later
        // checks.
        bool bankWork = screen is BuildingScreen.Deposit or BuildingScreen.Withdraw;
        if (bankWork && b.Rules is BankWorkScreen bank)
            return BankWorkLine(s, m, screen == BuildingScreen.Withdraw, bank.Items.Present().Any());
        if (b.Rules is EnchantScreen en)
            return en.Offers.Count == 0
                ? F(s, en.Mode == ShopEnchanting ? NoEnchant : NoBlessing, Upper(m.NameText))
                : F(s, en.Mode == ShopEnchanting ? EnchantGold : BlessGold, Upper(m.NameText), m.Gold);
        // The comparison relies on the ShopMode ordering. The mode's integer value becomes the
        // offset ListLine uses.
        if (b.Rules is IItemScreen f && mode is ShopMode md && md <= ShopMode.Bless)
            return ListLine(f.Items, b, (int)md, s);
        if (screen is BuildingScreen.Minoc or BuildingScreen.Trinsic or BuildingScreen.Yew
                or BuildingScreen.Wisein or BuildingScreen.Locke
            && b.Rules is IItemScreen ware)
            return ListLine(ware.Items, b, 0, s);
        return F(s, HasGold, m.NameText, m.Gold);
    }

    /// <summary>
    /// Withdraw uses 8507 and 8508, deposit uses 8505 and 8506. The higher id takes the gold amount
    /// and is used when the bank list has any present entry. For example, withdraw with items
    /// present formats 8508 with the uppercased name and gold.
    /// </summary>
    private static string BankWorkLine(StringTable s, PartyMember member, bool withdraw, bool any)
    {
        int first = withdraw ? 8507 : 8505;
        return any ? F(s, first + 1, Upper(member.NameText), member.Gold) : F(s, first, Upper(member.NameText));
    }

    /// <summary>
    /// Requires an open trade, since it dereferences OpenTrade without a check; Of only reaches it
    /// on EnchantScreen rules. The enchantment name is EnchantNames plus the enchantment, so
    /// enchantment 3 reads id 9303.
    /// </summary>
    private static string EnchantLine(TownGame home, PartyMember m, EnchantScreen en, int enchantment, StringTable s)
    {
        ShopTrade trade = home.OpenTrade!;
        string what = Upper(ItemNames.InShop(m, en.Slot, home.ItemKinds));
        int price = trade.Enchanting.Price(m, m.Items[en.Slot].Id, en.Slot, enchantment, en.Mode);
        return F(s, EnchantFor, what,
            s.Text(EnchantNames + enchantment), s.Text(en.Mode == ShopEnchanting ? EnchantWay : BlessWay), price);
    }

    /// <summary>
    /// A zero price wins over any state. For example, price 0 with state 5 still gives RiteFree.
    /// Otherwise a state above 3 gives RiteLost, 3 gives RiteThree, 1 or 2 give RiteOneTwo, and
    /// anything else, including 0, gives RiteOther. An empty slot yields an empty name.
    /// </summary>
    private static string RiteLine(RitesScreen rites, int slot, StringTable s)
    {
        string name = Upper(rites.Members[slot]?.NameText ?? "");
        int price = rites.Prices[slot];
        int state = rites.States[slot];
        int text = price == 0 ? RiteFree : state > 3 ? RiteLost : state switch
        {
            3 => RiteThree,
            1 or 2 => RiteOneTwo,
            _ => RiteOther,
        };
        return F(s, text, name, price);
    }

    /// <summary>
    /// Converts to Latin-1 bytes because UpperCaseName works in place on a byte array, then decodes
    /// the result back.
    /// </summary>
    private static string Upper(string text)
    {
        byte[] bytes = global::System.Text.Encoding.Latin1.GetBytes(text);
        QUAVIRA.Core.Scripts.NpcReplyText.UpperCaseName(bytes);
        return global::System.Text.Encoding.Latin1.GetString(bytes);
    }

    /// <summary>
    /// With present entries the id is ListLines + 2 * mode + 1, formatted with name and gold. With
    /// none it is ListLines + 2 * mode with the name only, and mode 0 uses the bare ListLines text.
    /// For example, mode 2 gives 8558 or 8557.
    /// </summary>
    private static string ListLine(ShopList items, TownBuilding b, int mode, StringTable s)
    {
        PartyMember m = b.Steered;
        return items.Present().Any()
            ? F(s, ListLines + 2 * mode + 1, m.NameText, m.Gold)
            : mode != 0 ? F(s, ListLines + 2 * mode, m.NameText) : s.Text(ListLines);
    }

    /// <summary>
    /// Arm order matters: the guarded BuyBall and SellBall arms for bank screens, which include
    /// Thalam, must precede their unguarded forms. The counting arms build throwaway lists with a
    /// 256-entry scratch array and report only how many entries are present. The bless, enchant,
    /// donate and guild arms need an open trade and yield "" without one. Buying checks the first
    /// 56 pack slots for an empty id.
    /// </summary>
    private static string BallLine(TownGame home, TownBuilding b, BuildingScreen screen, int op, StringTable s)
    {
        PartyMember m = b.Steered;
        string name = m.NameText;
        IReadOnlyList<ItemKind> kinds = home.ItemKinds;
        bool bankWork = screen is BuildingScreen.Thalam or BuildingScreen.Deposit or BuildingScreen.Withdraw;
        return op switch
        {
            37 => s.Text(Review),
            68 => F(s, PoolTo, name),
            Exit => s.Text(ExitLine(screen)),
            Done => s.Text(ReturnLine(screen)),
            BuyBall when bankWork => DepositLine(m, s, kinds),
            BuyBall => m.Items.Take(PackSlots).Any(i => i.Id == 0) ? F(s, BuyFor, name) : F(s, NoRoom, name),
            SellBall when bankWork => Withdrawal(s, m),
            SellBall => Counted(s, SellCounts, name, Listed(l => ShopSelling.PackToList(m, l, new int[256], kinds))),
            RepairBall => Counted(s, RepairCounts, name, Listed(l => ShopServices.RepairList(m, l, new int[256], kinds))),
            IdentifyBall => Counted(s, IdentifyCounts, name, Listed(l => ShopServices.IdentifyList(m, l, new int[256], kinds))),
            UncurseBall => Counted(s, UncurseCounts, name, Listed(l => ShopServices.UncurseList(m, l, new int[256]))),
            BlessBall or EnchantBall when home.OpenTrade is ShopTrade trade
                => Counted(s, op == EnchantBall ? EnchantCounts : BlessCounts, name,
                    Listed(l => ShopServices.EnchantList(m, l, new int[256], kinds, trade.Enchanting,
                        op == EnchantBall ? EnchantMode : BlessMode))),
            RitesBall => s.Text(Rites),
            DonateBall when home.OpenTrade is ShopTrade trade => (m.TrainingsTaken & DonatedMark) != 0
                ? F(s, NoDonation, name)
                : F(s, Donation, name, TempleRites.DonationPrice(m, trade.Training(b), b.Party.Steered)),
            GuildBall when home.OpenTrade is ShopTrade trade && GuildOf(screen) is var guild && guild >= 0
                => GuildLine(trade.Training(b), b.Party.Steered, m, guild, s),
            RoleBall => F(s, EliteRole, name),
            TrainBall => F(s, TrainFor, name),
            QuestBall => s.Text(screen == BuildingScreen.TownHall ? Employment
                : screen == BuildingScreen.Mansion ? HallEmployment : Quests),
            SpecialsBall => s.Text(Specials),
            DrinkBall => Tavern.DrinkPrice(m, home.Tavern?.DrinksServed ?? 0) is int glassPrice && 0 < glassPrice
                ? F(s, Ale, name, glassPrice) : F(s, Drunk, name),
            ChatBall => F(s, AskFor, b.Talk.Name),
            NoticeBall => F(s, News, b.Talk.Name),
            WithdrawBall => Withdrawal(s, m),
            ShipBall => b.Party.HasWarship ? s.Text(NoShip) : F(s, Ship, 10000),
            _ => "",
        };
    }

    /// <summary>
    /// Shows HallGold rather than the gold the member carries.
    /// </summary>
    private static string Withdrawal(StringTable s, PartyMember m) => F(s, InBank, Upper(m.NameText), m.HallGold);

    /// <summary>
    /// Checks run in order. The current class, existing levels or state 4 mean Completed. A
    /// negative mark or state 3 gives 8582. State 2 lists shortfalls, state 5 names a blocking
    /// role, state 1 offers the next mark with its price, and any other state yields "".
    /// </summary>
    private static string RoleLine(Training training, int member, PartyMember m, int role, StringTable s)
    {
        int state = training.Roles[role];
        string what = s.Text(1400 + role);
        if (role == m.ClassCode || m.RoleLevels[role] > 0 || state == 4) return F(s, Completed, m.NameText, what);
        if (m.RoleMarks[role] < 0 || state == 3) return F(s, 8582, m.NameText, what);
        if (state == 2)
        {
            // Each positive shortfall at index i becomes text 1200 + i, then "+" and the amount,
            // joined by spaces. Shortfalls [0, 3, 0, 1] give entries for 1201 with +3 and 1203
            // with +1.
            IEnumerable<string> parts = training.Shortfalls[role].Select((v, i) => v > 0 ? s.Text(1200 + i) + "+" + Number(v) : "").Where(t => t.Length > 0);
            return F(s, 8584, m.NameText) + string.Join(" ", parts);
        }
        if (state == 5)
        {
            // Picks the first role with a negative mark or state 3. FirstOrDefault yields role 0
            // when none matches.
            int prerequisite = Enumerable.Range(0, training.Roles.Length)
                .FirstOrDefault(r => m.RoleMarks[r] < 0 || training.Roles[r] == 3);
            return F(s, 8585, m.NameText, s.Text(1400 + prerequisite));
        }
        if (state != 1) return "";
        return F(s, 8583, what, m.RoleMarks[role] + 1, training.RolePrice(member, role));
    }

    /// <summary>
    /// Runs a list builder into a fresh ShopList and returns its number of present entries; the
    /// list itself is discarded.
    /// </summary>
    private static int Listed(Action<ShopList> make)
    {
        ShopList seen = new();
        make(seen);
        return seen.Present().Count();
    }

    /// <summary>
    /// Zero uses the base id with the name only, one uses base + 1, and more use base + 2 with the
    /// count. For example, three sellable items give SellCounts + 2 = 8571.
    /// </summary>
    private static string Counted(StringTable s, int first, string name, int count)
        => count == 0 ? F(s, first, name) : F(s, first + (count == 1 ? 1 : 2), name, count);

    /// <summary>
    /// Counts pack items in the first 56 slots whose kind has category 12 and whose charges are
    /// positive. Category 12 is the one ItemLine reports with the GoldBag text. Ids outside the
    /// kind table are skipped.
    /// </summary>
    private static string DepositLine(PartyMember m, StringTable s, IReadOnlyList<ItemKind> kinds)
    {
        int bags = m.Items.Take(PackSlots).Count(i => i.Id > 0 && i.Id < kinds.Count
            && kinds[i.Id].Category == 12 && i.Charges > 0);
        return bags == 0 ? F(s, NoGoldToDeposit, m.NameText) : F(s, BagsToDeposit, m.NameText, bags);
    }

    /// <summary>
    /// With rank zero or below, a member who may join gets the guild base + 2 with 500, and any
    /// other gets base + 3. A positive rank gets the base id with the rank. For example, the
    /// temple, guild 2, when joinable formats 8597.
    /// </summary>
    private static string GuildLine(Training training, int member, PartyMember m, int guild, StringTable s)
        => m.GuildRanks[guild] <= 0
            ? training.MayJoin(member, guild) ? F(s, GuildLines[guild] + 2, m.NameText, 500)
                : F(s, GuildLines[guild] + 3, m.NameText)
            : F(s, GuildLines[guild], m.NameText, m.GuildRanks[guild]);

    /// <summary>
    /// Bit 0 of TrainingsTaken blocks every offer with the Studying text. Kind 1 is an ability
    /// (texts from 1100) and kind 2 a skill (texts from 1800). Any other kind is a trait (texts
    /// from 2400), shown as Completed once the member has it.
    /// </summary>
    private static string TrainLine(Training training, int member, PartyMember m, TrainingOffer offer, StringTable s)
    {
        if ((m.TrainingsTaken & 1u) != 0) return F(s, Studying, m.NameText);
        if (offer.Kind is 1 or 2)
        {
            int level; string what; int price;
            if (offer.Kind == 1)
            {
                level = m.Abilities[offer.Value]; what = s.Text(1100 + offer.Value); price = training.AbilityPrice(member, offer.Value);
            }
            else
            {
                level = m.BaseSkillLevel(offer.Value); what = s.Text(1800 + offer.Value); price = training.SkillPrice(member, offer.Value);
            }
            // Levels up to 17 offer the next level, so 17 offers 18. At 18 or more NoFurther is
            // shown.
            return level <= 17 ? F(s, StudyLevel, level + 1, what, price) : F(s, NoFurther, m.NameText, what);
        }
        return m.HasTrait((Trait)offer.Value)
            ? F(s, Completed, m.NameText, s.Text(2400 + offer.Value))
            : F(s, StudyTrait, s.Text(2400 + offer.Value), training.TraitPrice(offer.Value));
    }

    /// <summary>
    /// Returns "" for a non-positive or out-of-range id, or when no trade is open. Buying has no
    /// pack slot and passes -1; other modes map the list entry to a pack slot through Stock.Slots.
    /// </summary>
    private static string ItemLine(TownGame home, PartyMember m, ShopList items, int entry, ShopMode mode, StringTable s)
    {
        short id = items.Ids[entry];
        if (id is <= 0 || id >= home.ItemKinds.Count || home.OpenTrade is not { } trade) return "";
        ItemKind k = home.ItemKinds[id];
        string name = Name(k.Name);
        int slot = mode == ShopMode.Buy ? -1 : home.Stock.Slots[entry];
        // Size is dice count times sides plus bonus, so 2, 6 and 3 give 15. Category 12 shows only
        // this size in every mode, and flag 16 selects the bulk texts that include it.
        int size = k.Charges.Count * k.Charges.Sides + k.Charges.Bonus;
        if (k.Category == 12) return F(s, GoldBag, size);
        bool bulk = (k.Flags & 16) != 0;
        // For buying, a usable item is priced first; otherwise category 3 items get a wear
        // refusal, with an article when their weapon kind is 5. Identify treats item flag 4 as
        // already identified. Uncurse takes its price from the list's Pads rather than the price
        // table. Unhandled modes show the bare name.
        return mode switch
        {
            ShopMode.Buy when trade.Equipment.MayUse(m, id) => bulk
                ? F(s, BuySome, size, name, trade.Prices.Price(m, (int)id, slot, PriceFor.Buy))
                : F(s, BuyOne, name, trade.Prices.Price(m, (int)id, slot, PriceFor.Buy)),
            ShopMode.Buy when k.Category == 3 && k.WeaponKind == WearSubclass =>
                F(s, MayNotWearA, m.NameText, Prefix(name), name),
            ShopMode.Buy when k.Category == 3 => F(s, MayNotWear, m.NameText, name),
            ShopMode.Buy => F(s, MayNotUse, m.NameText, Prefix(name), name),
            ShopMode.Sell => bulk
                ? F(s, SellSome, size, name, trade.Prices.Price(m, (int)id, slot, PriceFor.Sale))
                : F(s, SellOne, name, trade.Prices.Price(m, (int)id, slot, PriceFor.Sale)),
            ShopMode.Repair => RepairLine(m, k, name, slot, trade.Prices.Price(m, (int)id, slot, PriceFor.Repair), s),
            ShopMode.Identify => (m.Items[slot].Flags & 4) != 0
                ? F(s, Identified, name)
                : F(s, IdentifyFor, name, trade.Prices.Price(m, (int)id, slot, PriceFor.Identify)),
            ShopMode.Uncurse => (m.Items[slot].Flags & Cursed) == 0
                ? F(s, Uncursed, name)
                : F(s, UncurseFor, name, items.Pads[entry]),
            _ => name,
        };
    }

    /// <summary>
    /// Max condition comes from the durability dice. The damage percent is 100 - cond * 100 / max
    /// with integer division, clamped to 1..99. Condition 30 of 40 gives 25, and 0 of 40 gives 100,
    /// clamped to 99. A zero max or full condition gives Repaired.
    /// </summary>
    private static string RepairLine(PartyMember m, ItemKind k, string what, int slot, int price, StringTable s)
    {
        int max = k.Durability.Count * k.Durability.Sides + k.Durability.Bonus;
        short cond = m.Items[slot].Condition;
        return cond < max && max > 0
            ? F(s, RepairFor, what, price, Math.Clamp(100 - cond * 100 / max, 1, 99), '%')
            : F(s, Repaired, what, '%');
    }

    /// <summary>
    /// Picks "An" before a vowel and "A" otherwise, including for an empty name.
    /// </summary>
    private static string Prefix(string name) => name.Length > 0 && "AEIOUaeiou".Contains(name[0], StringComparison.Ordinal) ? "An" : "A";

    /// <summary>
    /// Values index GuildLines, so both must stay in the same order. -1 makes BallLine's guild arm
    /// fall through to "".
    /// </summary>
    private static int GuildOf(BuildingScreen screen) => screen switch
    {
        BuildingScreen.Armory => 0,
        BuildingScreen.MagicShop => 1,
        BuildingScreen.Temple => 2,
        BuildingScreen.PawnShop => 3,
        BuildingScreen.Dojo => 4,
        _ => -1,
    };

    /// <summary>
    /// String id of the exit ball text. Unlisted screens share 8641, the same id ReturnLine gives
    /// bank screens and the tower.
    /// </summary>
    private static int ExitLine(BuildingScreen screen) => screen switch
    {
        BuildingScreen.MagicShop => 8613,
        BuildingScreen.Armory => 8617,
        BuildingScreen.Temple => 8618,
        BuildingScreen.PawnShop => 8619,
        BuildingScreen.Dojo => 8620,
        BuildingScreen.Mansion => 8621,
        BuildingScreen.Shipyard => 8622,
        BuildingScreen.TownHall => 8623,
        _ => 8641,
    };

    /// <summary>
    /// String id of the return ball text per screen; unlisted screens use 8644.
    /// </summary>
    private static int ReturnLine(BuildingScreen screen) => screen switch
    {
        BuildingScreen.Bakery or BuildingScreen.Bank => 8637,
        BuildingScreen.Herb or BuildingScreen.Willow => 8638,
        BuildingScreen.SmithyHall or BuildingScreen.LonelyCottage => 8636,
        BuildingScreen.BardsHall or BuildingScreen.Killer => 8639,
        BuildingScreen.Denver => 8640,
        BuildingScreen.Thalam or BuildingScreen.Deposit or BuildingScreen.Withdraw or BuildingScreen.Tower => 8641,
        BuildingScreen.Temple => 8643,
        BuildingScreen.Tester => 8651,
        BuildingScreen.Forger => 8652,
        _ => 8644,
    };

    /// <summary>
    /// Cuts the decoded Latin-1 text at the first NUL so padding after the name is dropped.
    /// </summary>
    private static string Name(byte[] name) => System.Text.Encoding.Latin1.GetString(name).Split('\0')[0];
    /// <summary>
    /// Looks up the format text by id and fills it through CFormat.Sprintf with the given
    /// arguments.
    /// </summary>
    private static string F(StringTable s, int id, params object[] args) => CFormat.Sprintf(s.Text(id), args);
    /// <summary>
    /// Formats with the invariant culture so element keys and shortfall amounts stay the same under
    /// any locale.
    /// </summary>
    private static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);
}
