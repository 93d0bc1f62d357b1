
namespace QUAVIRA.Core.Sound;

/// <summary>
/// Stops a held movement sound by stopping its duplicate on the sound stage.
/// </summary>
public static class MoveSoundStops
{
    public static IMoveSoundSeams On(SoundStage stage) => new StageStops(stage);

    private sealed class StageStops(SoundStage stage) : IMoveSoundSeams
    {
        /// <summary>
        /// Only the duplicate is used; sfx is passed over.
        /// </summary>
        public void StopDuplicate(int sfx, int duplicate) => stage.Stop(duplicate);
    }
}
