/*
 * Turns held movement keys into per-direction inertia counters, a head-bob phase and steering
 * offsets for one creature body. Walk is the entry point. It may add a jump impulse, then turns
 * elapsed time into whole 60 ms body steps and 30 ms bob steps, keeping leftover milliseconds in
 * BodyMs and BobMs. It updates each counter through Gather and advances Bob. Last it calls Turn,
 * which uses the counters as indexes into the Inertia and Lean tables and adds the results to the
 * shared SteeringVectors.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement
{
public sealed class BodyInertia
{
  private const int MaxStep = 9;
  private const int StepMs = 60;
  private const int BobStepMs = 30;
  private const int BobSteps = 16;
  private const int BobSettle = 10;
  private const int BobRiseFrom = 5;
  private const int BobFallFrom = 6;
  private const float JumpLift = 2048f;
  private const double LookRate = 16.0;
  private const double StepRate = 128.0;
  private const double LeanRate = 0.75;
  private const byte TurningOnBoat = 2;
  /// <summary>
  /// Indexed by a direction counter, which Gather keeps within 0..MaxStep, so the ten entries cover
  /// every value; counter 4 scales movement by 0.4.
  /// </summary>
  private static readonly IReadOnlyList<float> Inertia = new[] { 0f, 0.1f, 0.2f, 0.25f, 0.4f, 0.6f, 0.8f, 0.9f, 0.95f, 1f };
  public static readonly IReadOnlyList<float> Lean = new[] { 0f, 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f };
  public static readonly IReadOnlyList<float> BobHeight = new[]
  {
    0f, 1f, 2f, 3.5f, 5f, 6.5f, 7f, 6f, 4f, 2f, 0f, -2f, -4f, -3f, -2f, -1f
  };
  /// <summary>
  /// Direction counters, each kept between 0 and MaxStep by Gather.
  /// </summary>
  public int Forward;
  public int Back;
  public int Right;
  public int Left;
  public int Up;
  public int Down;
  /// <summary>
  /// Index into BobHeight; BobOnce keeps it between 0 and BobSteps - 1 for any non-negative step
  /// count.
  /// </summary>
  public int Bob;
  public int BodyMs;
  public int BobMs;
  public int DoBob;

public void CopyFrom(BodyInertia other)
{
  int forward = other.Forward;
  int back = other.Back;
  int right = other.Right;
  int left = other.Left;
  int up = other.Up;
  int down = other.Down;
  Forward = forward;
  Back = back;
  Right = right;
  Left = left;
  Up = up;
  Down = down;
  int bob = other.Bob;
  int bodyMs = other.BodyMs;
  int bobMs = other.BobMs;
  int doBob = other.DoBob;
  Bob = bob;
  BodyMs = bodyMs;
  BobMs = bobMs;
  DoBob = doBob;
}

public void Walk(
  WorldObject body,
  MovementKeys keys,
  FrameClock clock,
  SteeringVectors vectors,
  ObjectWorld world)
{
  Creature creature = body.Creature;
  if (creature == null)
    return;
  bool onBoat = CreatureMotion.MountedOnBoat(creature, world);
  // An upward impulse is added only if the creature hovers, or has its head under while not at a
  // wall, Jump is held, and Impulse is not yet set; setting Impulse stops the lift from repeating
  // while the flag stays set.
  if (((creature.Flags & MoveFlags.Hover) != 0 || (creature.Flags & MoveFlags.HeadUnder) != 0 && (body.State & PhysicsState.AtWall) == 0) && keys.Jump && (creature.Flags & MoveFlags.Impulse) == 0)
  {
    // The lift goes onto the current impulse vector, which is then split back into speed and unit
    // direction.
    Vec3 impulse = VectorMath.Scale(creature.ImpulseDirection, creature.ImpulseSpeed);
    impulse.Y = (float) (impulse.Y + 2048.0);
    creature.ImpulseSpeed = (float) VectorMath.Magnitude(impulse);
    creature.ImpulseDirection = VectorMath.Normalized(impulse);
    creature.Flags |= MoveFlags.Impulse;
  }
  // Leftover time carries over: 130 ms gives two body steps with 10 ms kept, and four bob steps
  // with 10 ms kept.
  BodyMs += clock.Milliseconds;
  int bodySteps = BodyMs / StepMs;
  BodyMs -= bodySteps * StepMs;
  BobMs += clock.Milliseconds;
  int bobSteps = BobMs / BobStepMs;
  BobMs -= bobSteps * BobStepMs;
  Forward = Gather(Forward, keys.Forward, keys.Back, bodySteps);
  Back = Gather(Back, keys.Back, keys.Forward, bodySteps);
  Right = Gather(Right, keys.MoveRight, keys.MoveLeft, bodySteps);
  Left = Gather(Left, keys.MoveLeft, keys.MoveRight, bodySteps);
  Down = Gather(Down, keys.Down, keys.Up, bodySteps);
  BobOnce(keys, bobSteps);
  Up = Gather(Up, keys.Up, keys.Down, bodySteps);
  if (keys.Jump)
    body.State |= PhysicsState.JumpWish;
  Turn(keys, clock, vectors, onBoat);
}

  /// <summary>
  /// The opposite key drains twice as fast as release: counter 4 with 3 steps drops to 0 against
  /// the opposite key, to 1 on release, and rises to 7 while held.
  /// </summary>
  private static int Gather(int step, bool held, bool opposite, int steps)
  {
    if (opposite)
      return Math.Max(0, step - 2 * steps);
    return held ? Math.Min(MaxStep, step + steps) : Math.Max(0, step - steps);
  }

private void BobOnce(MovementKeys keys, int steps)
{
  // With DoBob set, the phase cycles through all sixteen heights, but only while walking.
  if (DoBob != 0)
  {
    if (!keys.Walks)
      return;
    Bob = (Bob + steps) % BobSteps;
  }
  else
  {
    // Otherwise the phase settles at BobSettle: from 6 to 9 it rises to 10, above 10 it runs on
    // and wraps to 0 (12 plus 5 steps gives 17, reset to 0), and below 6 it falls to 0.
    if (Bob > BobRiseFrom && Bob < BobSettle)
    {
      Bob = Bob + steps > BobSettle ? BobSettle : Bob + steps;
    }
    else
    {
      if (Bob > BobSettle)
      {
        Bob += steps;
        if (Bob >= BobSteps)
        {
          Bob = 0;
          return;
        }
      }
      // Bob at 10, or still above 10 after advancing, stays put here; only values below 6 fall.
      if (Bob >= BobFallFrom)
        return;
      Bob = Bob - steps < 0 ? 0 : Bob - steps;
    }
  }
}
  private void Turn(
    MovementKeys keys,
    FrameClock clock,
    SteeringVectors v,
    bool onBoat)
  {
    // ViewRoll is rebuilt from zero each frame, so lean comes only from the current side counters.
    v.ViewRoll = 0.0f;
    Vec3 turn = v.Turn;
    if (keys.LookLeft)
      turn.Y = (float) (turn.Y - clock.Throttle * LookRate);
    if (keys.LookRight)
      turn.Y = (float) (clock.Throttle * LookRate + turn.Y);
    if (keys.LookUp)
      turn.X = (float) (turn.X - clock.Throttle * LookRate);
    if (keys.LookDown)
      turn.X = (float) (clock.Throttle * LookRate + turn.X);
    v.Turn = turn;
    v.MouseAdjust = turn;
    Vec3 step = v.Step;
    // A forward counter of 4 adds 0.4 × 128 = 51.2 times Throttle to Step.Z.
    step.Z = (float) ((double) Inertia[Forward] * StepRate * clock.Throttle + step.Z);
    // On a boat only forward motion applies; the back and side counters and the lean are ignored.
    if (!onBoat)
    {
      step.Z = (float) (step.Z - (double) Inertia[Back] * StepRate * clock.Throttle);
      step.X = (float) (step.X - (double) Inertia[Left] * StepRate * clock.Throttle);
      // Left rolls negative and right positive at 0.75 per Lean unit, so a full counter of 9 rolls
      // 6.75.
      v.ViewRoll = (float) ((double) v.ViewRoll - (double) Lean[Left] * LeanRate);
      step.X = (float) ((double) Inertia[Right] * StepRate * clock.Throttle + step.X);
      v.ViewRoll = (float) ((double) Lean[Right] * LeanRate + (double) v.ViewRoll);
    }
    v.Step = step;
  }
}
}
