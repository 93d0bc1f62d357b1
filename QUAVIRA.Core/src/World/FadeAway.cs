namespace QUAVIRA.Core.World;

/// <summary>
/// The direction a fade runs, as the fade calls take it: out (toward hidden) is 1, in is -1.
/// </summary>
public static class FadeAway
{
    public const int FadeOut = 0x01;
    public const int FadeIn = -1;
}
