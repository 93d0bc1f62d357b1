namespace QUAVIRA.Core.Sound;

/// <summary>
/// Declares one call that stops a duplicate of a sound effect.
/// </summary>
public interface IMoveSoundSeams
{
    void StopDuplicate(int sfx, int duplicate);
}
