using QUAVIRA.Content.Models;
using QUAVIRA.Content.Textures;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The loose model resources behind the well-known effect kinds and the element sets
/// they draw with: each model's animation ranges, the frame counts of each model's
/// texture sets, and the frame counts and pictures the element sets read from the
/// game's animated textures.
/// </summary>
public static class EffectModels
{
    /// <summary>The effect kinds' model files.</summary>
    public static IReadOnlyDictionary<EffectModelKind, string> Files { get; } =
        new Dictionary<EffectModelKind, string>
        {
            [EffectModelKind.BurnHoop] = Folder + "burnhoop.mdl",
            [EffectModelKind.Vortex] = Folder + "vortex.mdl",
            [EffectModelKind.Eye] = Folder + "eyeball.mdl",
            [EffectModelKind.Fist] = Folder + "flyingfist.mdl",
            [EffectModelKind.Skull] = Folder + "skullfx.mdl",
            [EffectModelKind.Disc] = Folder + "c-disc.mdl",
            [EffectModelKind.Sphere] = Folder + "c-sphere.mdl",
            [EffectModelKind.Crate] = Folder + "crate-exploding.mdl",
            [EffectModelKind.Barrel] = Folder + "barrel-exploding.mdl",
            [EffectModelKind.Cylinder] = Folder + "pcylinder.mdl",
            [EffectModelKind.BlessCross] = Folder + "bless.mdl",
            [EffectModelKind.Circle] = Folder + "bind.mdl",
            [EffectModelKind.Collapse] = Folder + "heal.mdl",
            [EffectModelKind.FireStorm] = FireStorm,
            [EffectModelKind.RockStorm] = RockStorm,
            [EffectModelKind.IceStorm] = IceStorm,
            [EffectModelKind.IceRaven] = IceRaven,
        };

    /// <summary>The folder holding the effect models.</summary>
    public const string Folder = "models/efx/";

    /// <summary>Burn Collapse's model.</summary>
    public const string BurnCollapse = Folder + "burncoll.mdl";

    /// <summary>Fire Storm's model.</summary>
    public const string FireStorm = Folder + "fireball.mdl";

    /// <summary>Rock Storm's model.</summary>
    public const string RockStorm = Folder + "meteor.mdl";

    /// <summary>Ice Storm's model.</summary>
    public const string IceStorm = Folder + "iceball.mdl";

    /// <summary>Viper's model.</summary>
    public const string Viper = Folder + "viper.mdl";

    /// <summary>Ice Raven's model.</summary>
    public const string IceRaven = Folder + "gfdrag.mdl";

    /// <summary>
    /// The effect kinds' model frames read from the game's model files, each adjoining the
    /// kind's texture sets' frame counts in the game's drawn order.
    /// </summary>
    public static IReadOnlyDictionary<EffectModelKind, EffectModelFrames> Frames(IGameFiles files)
    {
        Dictionary<EffectModelKind, EffectModelFrames> frames = [];
        foreach ((EffectModelKind kind, string file) in Files)
        {
            // A kind is left out when its file is missing, will not parse, or has fewer than two
            // animations. Callers must therefore allow for absent kinds.
            if (!files.Exists(file)
                || ModelReader.Parse(files.Read(file)) is not { } model
                || model.Animations is not [var born, var expired, ..])
            {
                continue;
            }
            // The first animation is the birth range and the second is the expiry range. Their
            // bounds are truncated to int.
            frames[kind] = new EffectModelFrames(
                (int)born.First,
                (int)born.Last,
                (int)expired.First,
                (int)expired.Last)
            {
                TextureFrames = TextureFrames(file, files),
            };
        }
        return frames;
    }

    /// <summary>The game's frame counts of the model's texture sets, read from the effect pictures up to the first one missing; empty when the model names none.</summary>
    public static IReadOnlyList<int> TextureFrames(string model, IGameFiles files)
    {
        // Models with no entry for effect texture sets yield an empty list rather than failing.
        if (!ModelTextureAnimations.EffectSets.TryGetValue(model, out IReadOnlyList<string>? names))
        {
            return [];
        }
        // Names are read under PictureFolder. Counting stops at the first set whose file is
        // missing or whose header gives no count, so the result can be shorter than names. Later
        // sets are dropped even if they exist.
        return [.. names
            .Select(set => files.Exists(PictureFolder + set)
                ? AnimatedTextureHeader.FrameCount(files.Read(PictureFolder + set))
                : null)
            .TakeWhile(count => count is not null)
            .Select(count => count!.Value)];
    }

    /// <summary>
    /// The element's texture sets' frame counts in the game's own order, read from the
    /// effect pictures; sets the game's data cannot supply count zero.
    /// </summary>
    public static IReadOnlyList<int> SetFrames(
        IReadOnlyList<string> names,
        IGameFiles files)
    {
        // Unlike TextureFrames, every name keeps its position, so indices line up with names.
        // Names are read as given, with no folder prefix. An empty name, a missing file or an
        // unreadable header all count zero.
        return [.. names.Select(name =>
            name.Length > 0 && files.Exists(name)
                ? AnimatedTextureHeader.FrameCount(files.Read(name)) ?? 0
                : 0)];
    }

    /// <summary>
    /// The element's texture sets' full pictures — width, height and usage flag — in the
    /// game's own order, read from the effect pictures; sets the game's data cannot
    /// supply come back as the default picture.
    /// </summary>
    public static IReadOnlyList<EffectSetPicture> SetPictures(
        IReadOnlyList<string> names,
        IGameFiles files)
    {
        // The default picture fills each gap, so the list always has one entry per name and stays
        // indexable by set. Names are read as given, with no folder prefix.
        return [.. names.Select(name =>
            name.Length > 0
            && files.Exists(name)
            && AnimatedTextureHeader.Picture(files.Read(name)) is var (width, height, usage)
                ? new EffectSetPicture(width, height, usage)
                : default)];
    }

    /// <summary>The game's master picture's dimensions; (0, 0) when the game's data cannot supply it.</summary>
    public static (int Width, int Height) MasterSize(IGameFiles files) =>
        files.Exists(MasterPicture)
            && IndexedBitmapReader.Parse(files.Read(MasterPicture)) is { } master
                ? (master.Width, master.Height)
                : (0, 0);

    /// <summary>The game's master picture, the set indices' master.</summary>
    private const string MasterPicture = "efxgfx/tmaster.bmp";
    private const string PictureFolder = "efxgfx/";
}
