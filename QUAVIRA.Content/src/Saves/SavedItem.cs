using QUAVIRA.Core.Fight;
using JetBrains.Annotations;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// One INVENTORY slot from a saved Wild West character.
/// </summary>
/// <param name="Id">
/// CLSTORE item id (indexes the stock pistol/knife/ammo tables and <c>ww_commonItemAvailable</c>).
/// </param>
/// <param name="Condition">
/// 0-100 durability percentage; 0 leaves the item broken until repaired.
/// </param>
/// <param name="Flags">
/// Raw <c>INVENTOR_*</c>/<c>SPAWN_*</c> bits copied from <c>entry.spawnFlags</c>.
/// </param>
/// <param name="Charges">
/// Remaining uses for disposable items (things, ammunition, AMMO_SPAWN charges).
/// </param>
/// <param name="Damage">
/// Damage roll; overrides the item's own <c>damageD</c>/<c>damageT</c> (knives).
/// </param>
/// <param name="Parry">
/// Block bonus; overrides <c>parryChance</c> (knives).
/// </param>
/// <param name="Heft">
/// Block penalty subtracted for <c>BLOCK_WITH_KEY</c> (knives).
/// </param>
/// <param name="HitBonus">
/// Additive modifier applied to following attacks and blocks (knives).
/// </param>
/// <param name="Toughness">
/// Durability variance in percent (knives).
/// </param>
[PublicAPI]
public sealed record SavedItem(
    short Id,
    short Condition,
    byte Flags,
    int Charges,
    Dice Damage,
    short Parry,
    short Heft,
    short HitBonus,
    short Toughness
);
