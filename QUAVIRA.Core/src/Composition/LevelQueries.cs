using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Composition;

// The level-up rolls are answered by the level's own rules; a level-up
// belongs to the member sheets
internal sealed class LevelQueries : ILevelSeams
{
    /// <summary>
    /// No status flag is ever reported.
    /// </summary>
    public int StatusFlag => 0;

    /// <summary>
    /// Both hit-point calls always throw; only queries are answered here.
    /// </summary>
    public void SendHitPoints(int member, int gain) => throw Gains();

    public void HitPointsLine(int gain) => throw Gains();

    private static InvalidOperationException Gains() =>
        new("the world's level rules only answer queries; a level-up uses the sheet's own");
}
