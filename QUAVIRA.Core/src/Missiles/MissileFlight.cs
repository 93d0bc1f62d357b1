/*
 * Holds the missile slots and drives them. Update does nothing unless rulesHere is set; otherwise
 * it runs each active slot for one frame, using UpdateReturning for items whose kind has flag 128
 * and UpdatePlain for the rest. Launch fills an idle slot and aims it. AttachPointToward picks the
 * attach point of a creature that a shot reaches, and it serves both for aiming and for hanging
 * the shot on the body.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Missiles;

/// <summary>Every missile in the world and everything they do, launching and tracking and steering and landing.</summary>
public sealed partial class MissileFlight(MissileTable missiles, Creatures.CreatureTable table, World.ObjectWorld world,
    IReadOnlyList<Fight.ItemKind> kinds, GameRandom random, TrigTables trig, ModelSweep sweep, bool rulesHere, IMissileSeams seams)
{
    /// <summary>
    /// A full turn is 1024 steps, and masking with StepsPerTurn - 1 wraps any angle into 0..1023.
    /// </summary>
    private const int StepsPerTurn = 1024;
    private const int SteerLimit = 64;
    /// <summary>
    /// This is one more than SteerLimit, so a homing missile that Track finds not behind it always
    /// takes the circling branch.
    /// </summary>
    private const int OffCourse = 65;
    private const byte InWorldFlag = 1;

    /// <summary>The slots every missile lives in.</summary>
    public MissileTable Missiles => missiles;

    /// <summary>One frame of every active missile.</summary>
    public void Update(int frameMs)
    {
        if (!rulesHere)
        {
            return;
        }

        foreach (Missile m in missiles.Slots)
        {
            if (!m.Active)
            {
                continue;
            }

            if (m.Item != 0 && (kinds[m.Item].Flags & 128) != 0)
            {
                UpdateReturning(m, frameMs);
            }
            else
            {
                UpdatePlain(m, frameMs);
            }
        }
    }

    /// <summary>Launches a missile from the first idle slot toward its target.</summary>
    public void Launch(in MissileLaunch launch)
    {
        // The first missile in the table that is idle.
        Missile? m = Array.Find(missiles.Slots, s => !s.Active);
        // When every slot is active, the launch has no effect.
        if (m == null)
        {
            return;
        }

        m.AimPoint = (byte)random.Next(2);
        m.Item = launch.Hit.Item;
        m.SpecialItem = launch.Hit.Special;
        m.Parry = launch.Hit.Parry;
        m.AccuracyBonus = launch.Hit.Accuracy;
        m.Heft = launch.Hit.Heft;
        m.Damage = launch.Hit.Damage;

        MissileEnd end = MissileEnd.Flying;
        bool tracking = launch.Tracking;
        var target = table[launch.Target];
        Vec3 aim;
        // A target with DeathState 2 is aimed at three quarters of its height above its position
        // (height 100 at Y 0 gives Y 75), and the shot does not track it.
        if (target.DeathState == 2)
        {
            aim = new(target.Position.X, (float)((target.Height * 0.75) + target.Position.Y), target.Position.Z);
            tracking = false;
            end = MissileEnd.AtBody;
        }
        else
        {
            aim = AimAt(launch.From, launch.Target, m.AimPoint);
        }

        int steps = -MissileGeometry.Pitch(launch.From, aim) & (StepsPerTurn - 1);
        int heading = HeadingBetween(launch.From, aim);
        m.LaunchPitch = steps;
        m.LaunchHeading = heading;

        MissileBody body;
        if (launch.Held is null)
        {
            body = seams.CreateItemObject(launch.ObjectKind, launch.From, new(steps, heading, 0), out int created);
            seams.ItemCreatedTold(created);
        }
        else
        {
            body = launch.Held;
            body.Turn(steps, heading, 0, trig);
        }

        m.Body = body;
        m.Orientation = MissileGeometry.Facing(body.Object.Position, aim);
        m.Shooter = (short)launch.Shooter;
        m.Target = (short)launch.Target;
        m.LaunchWord = launch.LaunchWord;
        m.Active = true;
        // The speed is kept per millisecond because Move multiplies it by frameMs.
        m.Speed = (float)(launch.Speed * 0.001);
        m.End = end;
        m.Contact = MissileContact.None;
        m.Stage = launch.Stage;
        // A launch with no target (-1) never tracks.
        m.Tracking = launch.Target != -1 && tracking;
        m.LastHit = -1;
        Aim(m, aim);

        seams.MissileTold(body.Number, true);
        // The shot starts 512 units ahead along its orientation, and ground in that span marks it
        // Over and Solid before its first frame.
        PushForward(m, 512f);
        seams.MissileMovedTold(body.Number);
    }

    /// <summary>Which of the target's attach points the missile would reach it at.</summary>
    public int AttachPointToward(Vec3 from, int target, int aimPoint)
    {
        var creature = table[target];
        // This is the heading from `from` to the creature, made relative to the creature's Y
        // angle, shifted by 128 and wrapped: a heading of 300 against an angle of 0 gives 428.
        int blowHeading = X87.Chop((double)(CreatureMotion.Heading(X87.Chop(from.X), X87.Chop(from.Z), X87.Chop(creature.Position.X), X87.Chop(creature.Position.Z)) & (StepsPerTurn - 1))
            - creature.Angles.Y + 128) & (StepsPerTurn - 1);
        // Shifting by 8 splits the turn into four arcs of 256 steps, so 428 gives arc 1 and the
        // entry at 3 + aimPoint is used.
        int arc = (int)((uint)blowHeading >> 8);
        return ArrowPoints[(3 * arc) + aimPoint];
    }

    // The attach point, indexed by arc then the aim point.
    private static ReadOnlySpan<byte> ArrowPoints => [3, 4, 14, 6, 6, 14, 0, 1, 14, 5, 5, 14];
}
