/*
 * Mouse settings with default values; the Gog preset differs from the defaults only by a zero dead
 * zone.
 */
namespace QUAVIRA.Core.PartyMovement;

public sealed record MouseOptions(int TurnsWithX = 0, int TurnsWithY = 0, int ButtonUse = 0,
    int LeftOnLook = 2, int Steady = 0, float Smoothing = 2.0f, int DeadZone = 4,
    float Sensitivity = 1.0f, bool InvertUpDown = false)
{
    // infogame.c:2499 through 2501.
    public static MouseOptions Gog { get; } = new(DeadZone: 0);
}
