using System.Numerics;
using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>
/// A tree's crown card, pulled toward the eye the way a floated sprite is (<see cref="FloatSprite"/>), so
/// that it wins against the tree's own near geometry.
/// </summary>
internal static class TreeCrown
{
    /// <summary>
    /// The crown's place moved <see cref="FloatSprite.Pull"/> toward the eye, but never past it: a crown
    /// nearer than that lands on the eye itself.
    /// </summary>
    public static Vector3 Pulled(Vector3 crown, Vector3 eye)
    {
        var towards = eye - crown;
        float distance = towards.Length();
        return distance > FloatSprite.Pull ? crown + (FloatSprite.Pull / distance) * towards : eye;
    }

    /// <summary>Whether a pulled crown is drawn: not when the pull brought it onto the eye, where it would
    /// fill the view.</summary>
    public static bool Shown(Vector3 pulled, Vector3 eye) => pulled != eye;
}
