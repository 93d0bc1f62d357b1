using System;
using System.Collections.Generic;

namespace QUAVIRA.Content.ExeTables;

/// <summary>One monster-model slot: a model name plus its texture-animation rate.</summary>
public sealed record MonsterModelEntry(ModelNameEntry Model, float TextureAnimationRate);

/// <summary>One model-extension row: a file name, its kind, a next byte and a value.</summary>
public sealed record ModelExtension(string FileName, ModelExtensionKind Kind, byte Next, short Value);

/// <summary>The raw model tables (EXE_TABLES.md; finding §SECTION-21a).</summary>
public sealed record ModelNameTables(
    IReadOnlyList<ModelNameEntry> Items,
    IReadOnlyList<ModelNameEntry> Props,
    IReadOnlyList<MonsterModelEntry> Monsters,
    IReadOnlyList<ModelExtension> Extensions)
{
    /// <summary>The first <c>ModelId</c> that names a monster (§SECTION-21a).</summary>
    public const int FirstMonsterModel = 17;

    /// <summary>The <c>ROBE.MDL</c> 2-letter prefix rule (§SECTION-21a).</summary>
    public static string RobeFile(string file) =>
        file[..Math.Min(2, file.Length)] + "ROBE.MDL";
}
