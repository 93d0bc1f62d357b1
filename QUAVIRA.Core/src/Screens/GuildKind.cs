namespace QUAVIRA.Core.Screens;

// One guild: its number, its screens and its texts.
public sealed record GuildKind(
    int Guild,
    BuildingScreen Menu,
    BuildingScreen Specials,
    BuildingScreen Roles,
    BuildingScreen Training,
    IReadOnlyList<string> Texts)
{
    // The four ball texts of the role screen (11-14) and the training screen (15-18).
    public IReadOnlyList<string> RoleTexts => [.. Texts.Skip(11).Take(4)];
    /// <summary>
    /// Texts needs at least 19 entries. Shorter lists give fewer than four texts, and the screens'
    /// Balls read texts 0 to 3.
    /// </summary>
    public IReadOnlyList<string> TrainingTexts => [.. Texts.Skip(15).Take(4)];
}

// A guild's shop: its screens, its stock file prefix, its first stock and texts.
public sealed record GuildShopKind(
    BuildingScreen Screen,
    BuildingScreen TradeScreen,
    GuildKind Guild,
    string FilePrefix,
    IReadOnlyList<(short Item, int Count)> FirstStock,
    IReadOnlyList<string> Texts);
