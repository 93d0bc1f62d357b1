using QUAVIRA.Core;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Records;

namespace QUAVIRA.Runner.Walk;

/// <summary>A creature's model, decoded once: its animation tables, its attachment points and its root part's rotations with the root motion beside them.</summary>
public sealed record BodyModel(ModelAnimations? Animations, ModelAttachments? Attachments, ModelFrameMotion? FrameMotion)
{
    /// <summary>A model decoded with its loader template. A missing model reports none of the three.</summary>
    public static BodyModel Load(Model? model, int mon, int kind, ModelTemplate? template = null)
    {
        if (model is null) return new(null, null, null);
        // The data sets' point list picks which attachment points are kept; the rest carry no
        // frames.
        return new(
            MonsterModelLoad.Load(mon, kind, template, FightData.Sequences(model)),
            BodyAttachments.Of(model, MonsterModelLoad.DataSets(mon, template).Sets.Points),
            Motion(model));
    }

    /// <summary>A model decoded by its monster number alone, without a template.</summary>
    public static BodyModel Read(Model model, int mon) =>
        new(
            MonsterModelLoad.Read(mon, FightData.Sequences(model)),
            BodyAttachments.Of(model, MonsterModelLoad.DataSets(mon, null).Sets.Points),
            Motion(model));

    /// <summary>The root part's rotation and root motion per frame, with the frame heights when asked for.</summary>
    public static ModelFrameMotion? Motion(Model model, bool withHeights = true)
    {
        // With no parts there is no root to read.
        if (model.Parts.Count == 0) return null;
        // The last part is taken as the root.
        var root = model.Parts[model.Parts.Count - 1].Frames;
        return new ModelFrameMotion(
            [.. root.Select(f => f.Rotation)],
            [.. root.Select(f => f.RootMotion)],
            withHeights ? Heights(model) : null);
    }

    /// <summary>
    /// A frame gets height 0 unless every part has vertices for it; only then is the model's height
    /// read.
    /// </summary>
    private static float[]? Heights(Model model) =>
        Enumerable.Range(0, model.FrameCount)
            .Select(f => !model.Parts.All(p => f < p.Frames.Count && p.Frames[f].Vertices is not null) ? 0f : model.Height(f)).ToArray();

    /// <summary>The loader's template, from a creature's PRG record.</summary>
    public static ModelTemplate Template(MonsterRecord r) =>
        new(r.Model, r.NpcId, r.NpcAnimationA, r.NpcAnimationB, (byte)r.MovementFlags, (byte)r.SpecialFlags);
}
