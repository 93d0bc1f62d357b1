using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Screens;

/// What tells one temple from another: its guild, texts, lists, rite screen and the
/// lines of its rites.
public sealed record TempleKind(
    GuildKind Guild,
    IReadOnlyList<string> Texts,
    ShopListKind Lists,
    BuildingScreen RitesScreen,
    IReadOnlyList<string> RitesTexts,
    IReadOnlyList<string> RiteLines,
    IReadOnlyList<string> Abilities);
