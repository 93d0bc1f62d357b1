using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Creature angle and orientation sync, plus boat-mount facts.
/// </summary>
public static class CreatureMotion
{
  private const int TurnSteps = 1024;
  private const int QuarterTurn = 256;
  private const int StepMask = TurnSteps - 1;
  private const int AtanScale = 64;
  private const double RadiansToSteps = 10430.37835047045;
  private const byte TurningObjectIsBoat = 2;

  /// <summary>
  /// Rebuilds the creature's orientation matrix from its angles.
  /// </summary>
  public static void UpdateMatrix(QUAVIRA.Core.Physics.Creature c)
  {
    TrigTables game = TrigTables.Game;
    // The order is Y, then Z, then X; changing it changes the resulting matrix.
    Mat3 matrix = game.TurnY(Mat3.Identity, X87.Chop(c.Angles.Y));
    matrix = game.TurnZ(matrix, X87.Chop(c.Angles.Z));
    c.Orientation = game.TurnX(matrix, X87.Chop(c.Angles.X));
  }

  /// <summary>
  /// Whether the creature rides an object that turns like a boat.
  /// </summary>
  public static bool MountedOnBoat(QUAVIRA.Core.Physics.Creature c, ObjectWorld world)
  {
    // Riding -1 means no mount. A mount missing from CreatureObjects also counts as no boat.
    return c.Riding != -1 &&
           world.CreatureObjects.TryGetValue((int) c.Riding, out var worldObject) &&
           ((int) worldObject.TurningMode & TurningObjectIsBoat) != 0;
  }

  /// <summary>
  /// Difference between two angle steps, keeping only the 1024-step circle.
  ///
  /// For example, 1025 and 1024 are one step apart.
  /// </summary>
  public static int AngleDifference(int a, int b)
  {
    // Both steps are masked to 0..1023 first, so the result stays within -512..512. For example, a
    // = 10 and b = 1000 gives -990, which wraps to 34.
    int difference = (a & StepMask) - (b & StepMask);
    if (difference <= 512)
    {
      return difference >= -512 ? difference : difference + TurnSteps;
    }
    return difference - TurnSteps;
  }

  /// <summary>
  /// Angle step from one spot to another on the map plane.
  /// </summary>
  public static int Heading(int x1, int z1, int x2, int z2)
  {
    double dx = x2 - x1;
    double dz = z2 - z1;
    // The same spot has no direction, so it returns 0 instead of using Atan2(0, 0).
    if (dx == 0.0 && dz == 0.0)
    {
      return 0;
    }
    // 10430.378 × 2π is 65536, and dividing by 64 leaves a 1024-step circle. The & binds last, so
    // the whole sum is masked. For example, dx 1 and dz 0 give 256, and dx 0 and dz 1 give 0.
    return TurnSteps - X87.Chop(X87.Atan2(dz, dx) * RadiansToSteps) / AtanScale + QuarterTurn & StepMask;
  }
}
