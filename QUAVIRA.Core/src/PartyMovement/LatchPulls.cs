using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Pulls a held creature or prop to a spot.
/// </summary>
public sealed class LatchPulls
{
  private QUAVIRA.Core.Creatures.CreatureTable table;
  private ObjectWorld world;
  private List<WorldObject> pushList;
  private Func<int> steered;
  private ILatchPullSeams seams;
  /// <summary>
  /// Until the host sets PropKind3, every prop reports 0, so none counts as climbable.
  /// </summary>
  private Func<int, byte> PropKindSeam = _ => {
 return 0;
};
  private const float Reach = 768f;
  private const double Lift = 512.0;
  private const double OverHead = -64.0;
  private const byte Up = 0;
  private const byte Across = 1;
  private const byte Climbable = 2;

  /// <summary>
  /// The push list and the steered member come from the host's loop state.
  /// </summary>
  public LatchPulls(
    QUAVIRA.Core.Creatures.CreatureTable table,
    ObjectWorld world,
    List<WorldObject> pushList,
    Func<int> steered,
    ILatchPullSeams seams)
  {
    this.table = table;
    this.world = world;
    this.pushList = pushList;
    this.steered = steered;
    this.seams = seams;
  }

  /// <summary>
  /// Gives the kind flags of a prop; none are set until the host wires it.
  /// </summary>
  public Func<int, byte> PropKind3
  {
    get => PropKindSeam;
    set => PropKindSeam = value;
  }

  /// <summary>
  /// The world object of a creature.
  /// </summary>
  public WorldObject BodyOf(int monster)
  {
    return world.CreatureObjects[monster];
  }

  /// <summary>
  /// Moves a held creature across to a spot.
  /// </summary>
  public void Body(WorldObject body, Vec3 to)
  {
    QUAVIRA.Core.Physics.Creature creature = table[body.Slot];
    if (creature.InUse == 0)
      return;
    Vec3 position = creature.Position;
    // Only X passes through LoadStore; Y and Z are taken as given.
    creature.Position = new Vec3((float) X87.LoadStore(to.X), to.Y, to.Z);
    MoveHeld(body, position, Reach, (byte) 1);
    seams.PushedExtensions(pushList);
  }

  /// <summary>
  /// Alone pulls lift first, carry, then down to the target height.
  /// Stack pulls carry in place at the held height.
  /// </summary>
  public void Prop(WorldObject prop, Vec3 to, bool alone)
  {
    // A prop missing from TerrainObjects is ignored, and the push list is left alone.
    if (!world.TerrainObjects.ContainsKey(prop.Slot))
      return;
    if (!alone)
    {
      // A stacked prop moves in place and keeps its current height.
      Vec3 moveFrom = prop.Position;
      prop.Position = new Vec3((float) X87.LoadStore(to.X), prop.Position.Y, to.Z);
      MoveHeld(prop, moveFrom, 0.0f, (byte) 1);
    }
    else
    {
      Vec3 position = prop.Position;
      // A lone prop is first raised by 512, then carried.
      prop.Position = new Vec3(prop.Position.X, (float) ((double) prop.Position.Y + Lift), prop.Position.Z);
      MoveHeld(prop, position, 0.0f, (byte) 0);
      int hit = Carry(prop, to, 0.0f);
      // Climbing applies only when both the carried prop and the prop it hit are climbable. The
      // low 16 bits of the hit give the slot.
      if (IsClimbable(prop.Slot) && hit > 0)
      {
        if (ObjectRef.Of(hit).IsProp && IsClimbable(hit & ushort.MaxValue))
        {
          QUAVIRA.Core.Physics.Creature creature = table[steered.Invoke()];
          position = prop.Position;
          // Raised to 64 below the top of the steered creature, then carried with a radius of 768.
          prop.Position = new Vec3(prop.Position.X, (float) ((double) creature.Height + (double) creature.Position.Y + OverHead), prop.Position.Z);
          MoveHeld(prop, position, Reach, (byte) 0);
          Carry(prop, to, Reach);
          position = prop.Position;
          // Lowered by the creature's Height from wherever the carry left it.
          prop.Position = new Vec3(prop.Position.X, (float) ((double) prop.Position.Y - (double) creature.Height), prop.Position.Z);
          MoveHeld(prop, position, 0.0f, (byte) 0);
        }
        else
        {
          position = prop.Position;
          prop.Position = new Vec3(prop.Position.X, to.Y, prop.Position.Z);
          MoveHeld(prop, position, 0.0f, (byte) 0);
        }
      }
      else
      {
        position = prop.Position;
        prop.Position = new Vec3(prop.Position.X, to.Y, prop.Position.Z);
        MoveHeld(prop, position, 0.0f, (byte) 0);
      }
    }
    // Each prop is added once, and the whole list is pushed on every call.
    if (!pushList.Contains(prop))
      pushList.Add(prop);
    seams.PushedExtensions(pushList);
  }

  /// <summary>
  /// Whether the prop's kind flags mark it as climbable.
  /// </summary>
  private bool IsClimbable(int slot)
  {
    return ((uint) PropKind3(slot) & Climbable) > 0U;
  }

  private int Carry(WorldObject prop, Vec3 to, float radius)
  {
    Vec3 position = prop.Position;
    prop.Position = new Vec3((float) X87.LoadStore(to.X), prop.Position.Y, to.Z);
    return MoveHeld(prop, position, radius, (byte) 1);
  }

  /// <summary>
  /// Asks the seams to move a held object from its old spot while the world
  /// marks it as latched, and returns what it hit.
  /// </summary>
  private int MoveHeld(WorldObject o, Vec3 old, float radius, byte mode)
  {
    MoveRequest moveRequest = new MoveRequest()
    {
      OldPosition = old,
      Object = o,
      Radius = radius,
      Mode = mode
    };
    // Latched names the object only for the length of the move request.
    world.Latched = o;
    seams.Move(moveRequest);
    world.Latched = null;
    return moveRequest.HitObject;
  }
}
