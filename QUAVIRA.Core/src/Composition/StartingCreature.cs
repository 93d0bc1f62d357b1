using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>The restore hook for one restored creature.</summary>
/// <remarks>
/// nl3dc.cpp:nl3dcReadLevelFile reads two start-entries per saved creature:
/// <c>startcreatset[n]</c> — its restore behaviour, carrying
/// nlcreat.cpp:nlcCreateReadIExtraLoad's build record — and
/// <c>startentset[n]</c>, its textures and creature number. Restoring a
/// creature is therefore the build record join the lifecycle already makes:
/// install the behaviour at the saved slot and build it, which is reproducing
/// nlcreat.cpp:nlGetNewCreature on a free slot under the saved number; the
/// entry's textures and kind are re-resolutions the lifecycle consults where a
/// model is needed, so are not replayed here.
/// </remarks>
/// <param name="Slot">The creature table slot the record addresses.</param>
/// <param name="RecordId">The platform build record identity.</param>
/// <param name="Restore">
/// The restore hook — nlcreat.cpp:nlcCreateReadIExtraLoad.iReadExtraData,
/// applied to the rebuilt creature.
/// </param>
/// <param name="Body">The saved artefact kind, subkind, and stuck placement.</param>
/// <param name="Turning">The saved script-driven turn-rate sample.</param>
public sealed record StartingCreature(
    int Slot,
    int RecordId,
    Action<Creature> Restore,
    StartingBody Body,
    StartingTurning Turning)
{
    /// <summary>The saved creature's texture-frame banks, slot indices or -1.</summary>
    /// <remarks>nl3dc.cpp:storecreattextslots.</remarks>
    public IReadOnlyList<int>? TextureFrames { get; init; }

    /// <summary>The saved creature's animation table, restored bytewise.</summary>
    /// <remarks>nl3dc.cpp:iReadExtraData block (2).</remarks>
    public ModelAnimations? Animations { get; init; }

    /// <summary>The saved creature's current animation cycle frame.</summary>
    /// <remarks>nl3dc.cpp:iReadExtraData block (2), after the animation table.</remarks>
    public int Frame { get; init; }

    /// <summary>The saved creature's model attachment table.</summary>
    /// <remarks>
    /// nl3dc.cpp:iReadExtraData block (8), after the turn-rate state —
    /// "attachments are written after the turnrate state (order important
    /// because of loadupmodel)".
    /// </remarks>
    public ModelAttachments? Attachments { get; init; }

    /// <summary>The saved creature's per-animation frame-motion flags.</summary>
    /// <remarks>nl3dc.cpp:iReadExtraData block (9) — finderflags.</remarks>
    public ModelFrameMotion? FrameMotion { get; init; }

    /// <summary>The saved creature's voice sound note records, per group.</summary>
    /// <remarks>nl3dc.cpp:iReadExtraData block (11).</remarks>
    public IReadOnlyList<VoiceSounds> Sounds { get; init; } = Array.Empty<VoiceSounds>();

    /// <summary>The saved creature's eye-part count.</summary>
    /// <remarks>nl3dc.cpp:iReadExtraData block (11).</remarks>
    public byte EyeParts { get; init; }

    /// <summary>The saved creature's parameter template, on its world-load edge.</summary>
    /// <remarks>
    /// nl3dc.cpp:iReadExtraData block (4) loads nlcr_filename +
    /// nlcr_template_ext raw after the load-finished hook, on the same
    /// condition the writer wrote it: the world-load save type, with a
    /// variant (-2) or unresolved (-1) model id and a non-empty name.
    /// </remarks>
    public CreatureTemplate? Template { get; init; }

    /// <summary>The saved creature's attached item slots, -1 padded to the record width.</summary>
    /// <remarks>
    /// nl3dc.cpp:iReadExtraData block (6) reads them out ahead of the
    /// post-load hook.
    /// </remarks>
    public IReadOnlyList<short> AttachedItems { get; init; } = Array.Empty<short>();
}
