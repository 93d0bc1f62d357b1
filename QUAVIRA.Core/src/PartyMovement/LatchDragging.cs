using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Moving an object a party member holds, one frame at a time.
///
/// A held creature is pulled towards the spot in front of the member, and
/// rises while it is below the member.
///
/// A held prop is pulled together with the props stacked on it.
/// </summary>
public sealed class LatchDragging
{
  private QUAVIRA.Core.Creatures.CreatureTable table;
  private ObjectWorld world;
  private Pusher pusher;
  private ILatchSeams seams;
  private const uint BodyLatch = 536870912U;
  private const uint PropLatch = 134217728U;
  private const int Slot = 65535;
  private const double Margin = 32.0;
  private const double LetGo = 1024.0;
  private const double BodyLift = 32.0;
  private const double SmallestPull = 0.3125;
  private const byte PulledByHand = 8;
  private const byte NotPulled = 128;
  private const byte Settling = 16;
  private const byte MoveUp = 1;
  private const byte MoveSettle = 2;
  private const int CreatureLatched = 268435456;

  /// <summary>
  /// The body and prop tables, the pusher that finds a prop's stack, and the
  /// seams for what the walk itself owns.
  /// </summary>
  public LatchDragging(
    QUAVIRA.Core.Creatures.CreatureTable table,
    ObjectWorld world,
    Pusher pusher,
    ILatchSeams seams)
  {
    this.table = table;
    this.world = world;
    this.pusher = pusher;
    this.seams = seams;
  }

  /// <summary>
  /// Hands the latch to the body or prop drag its flags name.
  /// </summary>
  public void Drag(int member, int latch)
  {
    // The body bit is tested first, so it wins when both bits are set. The low 16 bits name the
    // slot.
    if ((latch & BodyLatch) != 0L)
    {
      DragBody(member, latch);
      return;
    }
    if ((latch & PropLatch) == 0L)
      return;
    DragProp(member, latch & Slot);
  }

  /// <summary>
  /// Pulls a held creature towards the spot in front of the member, letting
  /// go when it is out of reach.
  /// </summary>
  private void DragBody(int member, int latch)
  {
    int track = latch & Slot;
    QUAVIRA.Core.Physics.Creature creature = table[track];
    // The creature is dragged only while it is in use and its DeathState is at least 1. Otherwise
    // the holder loses the latch.
    if (creature.InUse == 0 || creature.DeathState < 1)
    {
      seams.Lost(member);
    }
    else
    {
      // The latched flag is set again every frame while the drag goes on.
      creature.AiFlags |= CreatureLatched;
      QUAVIRA.Core.Physics.Creature holder = table[member];
      WorldObject holderObject = world.CreatureObjects[member];
      WorldObject body = world.CreatureObjects[track];
      // Reach is both model radii plus 32. For example, radii 40 and 60 give 132.
      float reach = CarryReach(holderObject, body);
      Vec3 goal = Held(holder, holderObject, reach);
      float distance = PartyOrders.Distance(goal, creature.Position);
      // Already at the goal, so nothing moves this frame.
      if (X87.AboveOrEqual(0.0, (float) distance))
        return;
      // The latch breaks beyond reach plus 1024. With reach 132, that is beyond 1156.
      if (!X87.AboveOrEqual(reach + LetGo, (float) distance))
      {
        seams.Lost(member);
      }
      else
      {
        Vec3 pull = VectorMath.Delta(creature.Position, goal);
        if (X87.Below(creature.Position.Y, holder.Position.Y))
        {
          // The lift is FrameMs × 32 / UpdateFrequency. For example, 50 ms at 20 gives 80.
          // FallTime is reset so that rising does not count as falling.
          double lift = (double) seams.FrameMs * BodyLift / (double) seams.UpdateFrequency;
          pull.Y = (float) (lift + (double) pull.Y);
          world.CreatureObjects[track].FallTime = 0.0f;
        }
        // The target is the goal itself, plus any lift.
        seams.DragBody(track, VectorMath.Sum(pull, creature.Position));
      }
    }
  }

  /// <summary>
  /// Pulls a held prop and the props stacked on it towards the spot in front
  /// of the member, letting go when it is out of reach.
  /// </summary>
  private void DragProp(int member, int index)
  {
    WorldObject held;
    if (!world.TerrainObjects.TryGetValue(index, out held))
    {
      seams.Lost(member);
    }
    else
    {
      // Sets flag 8 and clears flag 128 on the held prop.
      held.ObjectFlags = (byte) ((held.ObjectFlags | PulledByHand) & -129);
      float radius = CarryReach(world.CreatureObjects[member], held);
      Vec3 goal = Held(table[member], world.CreatureObjects[member], radius);
      float distance = PartyOrders.Distance(goal, held.Position);
      if (X87.AboveOrEqual(0.0, (float) distance))
        return;
      if (!X87.AboveOrEqual(radius + LetGo, (float) distance))
      {
        seams.Lost(member);
      }
      else
      {
        List<WorldObject> stack = pusher.StackOf(held);
        Vec3 pull = VectorMath.Delta(held.Position, goal);
        float y = pull.Y;
        // For an upward pull, the props above the base rise by the same amount first, from the top
        // down. The base then moves.
        if (stack.Count > 1 && X87.Below(0.0, pull.Y))
        {
          for (int level = stack.Count - 1; level > 0; --level)
          {
            WorldObject worldObject = stack[level];
            Vec3 position = worldObject.Position;
            Vec3 raised = worldObject.Position;
            raised.Y = (float) ((double) worldObject.Position.Y + (double) y);
            worldObject.Position = raised;
            seams.Move(worldObject, position, MoveUp);
            seams.Pushed(worldObject);
          }
        }
        int next = 0;
        // Each prop is pulled by how far the one below it really moved. Because moveFrom takes the
        // new Y, followers get no vertical part. The chain stops once the remaining pull is 0.3125
        // or less.
        while (next < stack.Count && X87.Above((float) VectorMath.Magnitude(pull), 0.3125f))
        {
          WorldObject worldObject = stack[next];
          Vec3 moveFrom = worldObject.Position;
          Vec3 target = VectorMath.Sum(pull, moveFrom);
          // The last argument is true only when the prop has nothing stacked on it.
          seams.DragProp(worldObject, target, stack.Count == 1);
          moveFrom.Y = worldObject.Position.Y;
          pull = VectorMath.Delta(moveFrom, worldObject.Position);
          ++next;
        }
        if (stack.Count > 1)
        {
          // In the settle pass, each prop raised earlier is lowered back by the same rise. Each
          // prop is then moved in mode 2 and flagged 16 and 8.
          for (int level = 0; level < stack.Count; ++level)
          {
            WorldObject o = stack[level];
            o.ObjectFlags |= Settling;
            Vec3 position = o.Position;
            if (level > 0 && X87.Below(0.0, y))
            {
              Vec3 lowered = o.Position;
              lowered.Y = (float) ((double) o.Position.Y - (double) y);
              o.Position = lowered;
            }
            seams.Move(o, position, MoveSettle);
            seams.Pushed(o);
            o.ObjectFlags |= PulledByHand;
          }
        }
        // Only the base keeps flag 8; the mask clears it on every prop above.
        for (int level = 1; level < stack.Count; ++level)
          stack[level].ObjectFlags = (byte) ((uint) stack[level].ObjectFlags & 4294967287U);
      }
    }
  }

  private static float CarryReach(WorldObject member, WorldObject held)
  {
    return (float) ((double) member.ModelRadius + (double) held.ModelRadius + Margin);
  }

  private static Vec3 Held(QUAVIRA.Core.Physics.Creature me, WorldObject body, float reach)
  {
    // The goal is the holder's position plus reach along the third row of the holder object's
    // orientation.
    return VectorMath.Sum(me.Position, VectorMath.Scale(new Vec3(body.Orientation.M20, body.Orientation.M21, body.Orientation.M22), reach));
  }
}
