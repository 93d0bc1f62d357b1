using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Content.Models;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// One party member's 3-D picture and its animation.
/// </summary>
internal sealed class MemberAnimation
{
    private readonly string _name;
    private readonly Model _model;
    private readonly MemberModelAnimation _motion;

    public const int IdleSet = 47;
    private const int CreationLight = -31;
    private const float Fov = 0.3f;
    public const int SnapLight = -28;

    public MemberAnimation(string name, Model model, GameRandom random)
    {
        _name = name;
        _model = model;
        // The motion is driven by the model's own animation ranges.
        _motion = new MemberModelAnimation(Sets(_model), random);
    }

    /// <summary>The model's name.</summary>
    public string Name => _name;

    /// <summary>The model's own animation ranges, by index.</summary>
    public static IReadOnlyList<(int First, int Last)> Sets(Model model)
    {
        var sets = new List<(int First, int Last)>();
        // First and last frames are widened to int, and list positions keep the model's animation
        // indexes.
        sets.AddRange(model.Animations.Select(a => (First: (int)a.First, Last: (int)a.Last)));
        return [.. sets];
    }

    /// <summary>The set's first frame, or 0 where the model lacks the set.</summary>
    public static int FirstOf(Model model, int set) =>
        set >= model.Animations.Count ? 0 : model.Animations[set].First;

    /// <summary>Turns the member's animation on by the elapsed time.</summary>
    public void Advance(PartyMember member, uint ms) => _motion.Advance(member, (int)ms);

    /// <summary>The member's picture through the given camera.</summary>
    public ScreenModel Picture((float X, float Y, float Z, int Picture) camera) =>
        Picture(_name, _model, _motion.Frame, camera, CreationLight);

    /// <summary>
    /// A model's picture on the given frame, through the given camera
    /// and light.
    /// </summary>
    public static ScreenModel Picture(string name, Model model, int frame,
        (float X, float Y, float Z, int Picture) camera, int light)
    {
        // Members always face 512, the facing most Keepers use.
        return ScreenModels.Place(name, model, frame, 512,
            (camera.X, camera.Y, camera.Z), camera.Picture, Fov, light);
    }

    /// <summary>
    /// The snap's camera for the member.
    /// </summary>
    public static (float X, float Y, float Z, int Picture) SnapCamera(PartyMember member)
    {
        // Only WisdomTest 1 moves the camera farther back, and farther still for Sex 0.
        if (member.WisdomTest != 1)
            return (430, 798, -4392, -10);
        if (member.Sex != 0)
            return (430, 938, -6120, -10);
        return (430, 1024, -6800, -10);
    }

    /// <summary>
    /// The character-creation camera for the race.
    /// </summary>
    public static (float X, float Y, float Z, int Picture) CreationCamera(int race)
    {
        // Races 2 and 7 share a camera. Any race not listed, including out-of-range values, takes
        // the default, the farthest and highest camera.
        switch (race)
        {
            case 2: case 7:
                return (478, 320, -3536, -18);
            case 3:
                return (478, 320, -3104, -18);
            case 4:
                return (478, 308, -2112, -18);
            case 8:
                return (478, 320, -3024, -18);
            default:
                return (478, 356, -4520, -18);
        }
    }
}
