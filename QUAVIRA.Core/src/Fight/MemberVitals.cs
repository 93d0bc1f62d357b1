/*
 * Pairs a value record of action time and hit points with a class holding six 256-entry regard
 * arrays and six raise draws.
 */
using System;
using System.Linq;

namespace QUAVIRA.Core.Fight;

public readonly record struct MemberVitals(
  int ActionTime,
  short MaxHitPoints,
  short HitPoints);

public sealed class SpellLineWorld
{
  public const int NpcCount = 256;

  public sbyte[][] NpcRegard { get; } = Enumerable.Range(0, 6).Select<int, sbyte[]>(_ => new sbyte[NpcCount]).ToArray<sbyte[]>();

  public short[] RaiseDraw { get; } = new short[6];
}
