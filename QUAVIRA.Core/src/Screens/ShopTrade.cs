/*
 * Bundles the prices, buying, item kinds, equipment rules, guild specials, per-building training
 * lookup and enchanting that the shop and guild screens share.
 */
namespace QUAVIRA.Core.Screens;

using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

public sealed record ShopTrade(
    ShopPrices Prices,
    ShopBuying Buying,
    IReadOnlyList<ItemKind> Kinds,
    Equipment Equipment,
    IReadOnlyList<GuildSpecial> Specials,
    Func<TownBuilding, Training> Training)
{
    public required Enchanting Enchanting { get; init; }
}
