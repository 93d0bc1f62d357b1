/*
 * Advances one creature by one frame. Run first counts down its timers, enchantments, fades, eye
 * blinks, shadow offset and air. Then, unless the creature is stopped, held, vanished or moved by
 * another creature's turn, it walks the creature (or the mount it rides) through
 * ICreatureTurnSeams, and CreatureDecisions reacts to the move. Steps that change shared game
 * state, such as enchant expiry, timed damage, air use, bumps and decisions, run only when
 * frame.Authority is set. Fade, Vanish and SinkTheDead share the fade fields: a vanish is a fade
 * up to level 8 followed by removal.
 */
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;

namespace QUAVIRA.Core.Creatures;

public sealed class CreatureTurn
{
    private CreatureTable _table;
    private ObjectWorld _world;
    private PartyMotion _party;
    private CreatureDecisions _decisions;
    private CreatureTurning _turning;
    private GameRandom _random;
    private ICreatureTurnSeams _seams;

    private const byte MovedBit = 0x02;
    private const byte BreathingBit = 0x01;

    /// <summary>
    /// Kind flag for creature types that have eye frames; BlinkDraw also uses its value, 16, as the
    /// base of the reopen odds.
    /// </summary>
    private const int EyeTypeBit = 0x10;
    private const int EyesAlwaysShutType = 87;
    private const int EyeShut = 5;
    /// <summary>
    /// Eye frames exist only below this index; SetEyes caps EyeParts here.
    /// </summary>
    private const int EyePartsMost = 9;
    public const int EyeOpen = 6;

    private const int NeverWalksType = 33;
    /// <summary>
    /// Milliseconds of frame time between air charges while submerged; each charge uses AirUse.
    /// </summary>
    private const int AirClockPeriod = 4000;
    private const int AirUse = 4;
    private const int BumpedPathCost = 250;

    /// <summary>
    /// ShadowRate times ShadowScale gives 0.768 units of offset eased per millisecond.
    /// </summary>
    private const double ShadowRate = 768.0;
    private const double ShadowScale = 0.001;
    private const double MouthOffset = 192.0;
    /// <summary>
    /// With this factor, a SwimRoll of 256 makes the roll term exactly half the creature's height.
    /// </summary>
    private const double SwimRollScale = 128.0 / 32768.0;

    /// <summary>
    /// Greet's required reach is never below GreetReachMinimum, and each radius is first raised to
    /// GreetRadiusFloor.
    /// </summary>
    private const float GreetReachMinimum = 2048f;
    private const float GreetRadiusFloor = 512f;
    private const double GreetFlyingExtra = 1024.0;

    /// <summary>
    /// Times PhaseMultiplier, this gives the factor that converts stored enchant and air timers to
    /// game milliseconds.
    /// </summary>
    private const float Tenth1000 = 0.0001f;
    private const int FadeUp = 1;
    /// <summary>
    /// Vanish fades up to this level, the highest that SetTranslucency stores.
    /// </summary>
    private const int FadeDownTarget = 8;
    private const int FadePeriodMs = 500;
    private const int FadeFloorSmallType = 4;
    private const int KindFadeFloorBit = 0x04;

    /// <summary>
    /// Type ids whose dead body also stops sinking once it shows its dying animation.
    /// </summary>
    private const int TypeSinksLikeBodyA = 20;
    private const int TypeSinksLikeBodyB = 23;
    /// <summary>
    /// Dead bodies drop one unit every SinkPeriod milliseconds until they reach RiseLimit.
    /// </summary>
    private const double SinkStep = -1.0;
    private const int SinkPeriod = 100;

    public CreatureTurn(CreatureTable table, ObjectWorld world, PartyMotion party,
        CreatureDecisions decisions, CreatureTurning turning,
        GameRandom random, ICreatureTurnSeams seams)
    {
        _table = table; _world = world; _party = party; _decisions = decisions; _turning = turning;
        _random = random; _seams = seams;
    }

    /// <summary>
    /// Enchant expiry and fading run before the CreaturesStopped check, so they go on while
    /// creatures are frozen. Every later step, including walking, is skipped then.
    /// </summary>
    public void Run(int mon, int ticks, in TurnFrame frame)
    {
        Creature c = _table[mon];
        WorldObject body = _world.CreatureObjects[mon];
        WalkFrame walk = frame.Walk;
        int frameMs = walk.FrameMs;

        _decisions.ValidateTarget(mon);

        c.Flags2 &= ~MoveFlags2.Moved;

        int gameMs = frame.GameMs;
        RunOutEnchants(mon, c, gameMs, in frame);

        if (c.FadeDirection != 0) Fade(mon, c, body, frameMs);

        if (frame.CreaturesStopped) return;

        if (ticks > 0) _seams.Animate(mon, ticks);
        if (c.Action == (ushort)CreatureAction.Dead) SinkTheDead(mon, c, body, frameMs, in frame);

        Blink(mon, c, ticks);

        // Once Vanish reports the creature Gone, the turn ends here. Otherwise VanishStarted is
        // set, so SinkTheDead never starts a second vanish.
        if ((c.AiFlags & CreatureFlags.Vanishing) != 0)
        {
            Vanish(mon, c, body, in frame);
            if ((c.AiFlags & CreatureFlags.Gone) != 0) return;
            c.AiFlags |= CreatureFlags.VanishStarted;
        }

        EaseShadow(mon, c, body, frameMs);

        // Counts down without going negative: a PathCost of 10 with a 16 ms frame becomes 0, not
        // -6.
        c.PathCost = c.PathCost > frameMs ? c.PathCost - frameMs : 0;
        WalkVoice? voice = c.Voice;
        if (voice is not null)
        {
            voice.Idle = voice.Idle > frameMs ? (short)(voice.Idle - frameMs) : (short)0;
            voice.Growl = voice.Growl > frameMs ? (short)(voice.Growl - frameMs) : (short)0;
        }

        // PhaseClock is unsigned, so it is compared first and clamped to 0 instead of wrapping. It
        // counts down only for living creatures and mounts.
        if (c.DeathState == DeathStates.Alive || c.DeathState == DeathStates.Mount)
            c.PhaseClock = (uint)gameMs >= c.PhaseClock ? 0 : c.PhaseClock - (uint)gameMs;

        _decisions.WearOffAfflictions(mon, gameMs, frame.PhaseMultiplier);

        // When a rest runs out, the action becomes 0, or (ushort)-1 = 65535 for creatures flagged
        // IdleWhenFreed, and ActionArg is set to the same value.
        if (c.Action == (ushort)CreatureAction.Resting && c.PhaseClock < 1)
        {
            int next = (c.AiFlags & CreatureFlags.IdleWhenFreed) != 0 ? -1 : 0;
            c.ActionArg = (short)next;
            c.Action = (ushort)next;
            c.PhaseClock = 0;
        }
        // Sleep and paralysis last only while resting, so any other action clears them.
        if (c.Action != (ushort)CreatureAction.Resting)
        {
            c.Afflictions[Affliction.Asleep] = 0;
            c.Afflictions[Affliction.Paralyzed] = 0;
        }

        if (c.Action == (ushort)CreatureAction.Walking || c.Action == (ushort)CreatureAction.Flying || c.Action == (ushort)CreatureAction.Resting)
            c.ActionTimer = 0;

        // SpecialKind creatures keep a full air supply and take no timed damage.
        if ((c.AiFlags & CreatureFlags.SpecialKind) != 0) c.Air = c.AirMax;
        else if (frame.Authority) _seams.TimedDamage(mon, in frame);

        // A held NPC skips breathing, walking and deciding for this frame.
        if (NpcHeld(mon, c, in frame)) return;

        Breathe(mon, c, gameMs, in frame);
        // A creature riding something in the Mount state, or one with a Mount link that is not
        // itself in the Mount state, leaves its movement to another creature's turn.
        if (c.Riding != -1 && _table[c.Riding].DeathState == DeathStates.Mount) return;
        if (c.Mount != -1 && c.DeathState != DeathStates.Mount) return;

        // A riding creature walks by proxy. The mount inherits the rider's target, walk distance
        // and goal, with the goal's Y shifted by the difference in model lifts: a mount lift of
        // 300 and a rider lift of 100 raise the goal by 200.
        int moverCh = mon;
        Creature mover = c;
        if (c.Riding != -1)
        {
            moverCh = c.Riding;
            mover = _table[moverCh];
            mover.Flags2 &= ~MoveFlags2.Moved;
            mover.Target = c.Target;
            mover.TargetFlag = c.TargetFlag;
            mover.WalkDistance = c.WalkDistance;
            mover.WalkGoal = new Vec3((float)(double)c.WalkGoal.X,
                (float)((double)c.WalkGoal.Y + (double)_world.CreatureObjects[moverCh].ModelLift - (double)body.ModelLift),
                (float)(double)c.WalkGoal.Z);
        }

        WalkMove? passage = _seams.Walk(mon, moverCh, _seams.SensePhysics(moverCh));
        // No walk result means no move this frame, but a living creature may still decide on an
        // action.
        if (passage is not WalkMove result) { if (c.DeathState == DeathStates.Alive) Decide(mon, c, in frame); return; }

        (int crashed, int stoppedOn) = _seams.Move(result);

        // When RiseLimit is set, the move may not raise the creature above its starting height, so
        // Y is put back.
        if (c.RiseLimit != 0 && X87.Above(c.Position.Y, result.OldPosition.Y))
        {
            Vec3 p = c.Position; p.Y = (float)(double)result.OldPosition.Y; c.Position = p;
        }

        if (frame.MultiPlayer && frame.Controller) _seams.NetPush();
        _seams.PushedObjects();

        if (c.DeathState != DeathStates.Alive && c.DeathState != DeathStates.Mount) return;

        // Bit 0x08 of the crash result charges BumpedPathCost, which then counts down by frame
        // time at the top of each turn.
        if ((crashed & 0x08) != 0) mover.PathCost = BumpedPathCost;

        // When the move stops against a creature, the bump is reported on the authority, and a
        // rider copies the mount's possibly changed target back. A move with nothing in the way
        // clears LastBump.
        if (stoppedOn != 0)
        {
            if (frame.Authority && ObjectRef.Of(stoppedOn).IsCreature)
            {
                _decisions.Bumped(moverCh, ObjectRef.Of(stoppedOn).Index);
                if (mon != moverCh) _decisions.SetTarget(mon, mover.Target, mover.TargetFlag);
            }
        }
        else mover.LastBump = -1;

        // After a ridden move, MountFollows is called with the mover's Mount link; an unridden
        // walker that has a Mount link gets the same call.
        if (moverCh != mon) _seams.MountFollows(moverCh, mover.Mount);
        else if (mover.Mount != -1) _seams.MountFollows(mon, mover.Mount);

        Decide(mon, c, in frame);
    }

    private void Decide(int mon, Creature c, in TurnFrame frame)
    {
        // Decisions run only on the authority, and only when there is a target.
        if (!frame.Authority || c.Target == -1) return;
        int target = c.Target;

        // A speaking NPC that is not in a conversation, and whose target is a party slot below 6,
        // greets that member's group leader instead of choosing an action.
        if (c.Species != 0 && c.Npc is NpcFacts npc && npc.TalkingTo == -1 && target < 6)
        { Greet(mon, c, _table[target].Group, in frame); return; }

        // Otherwise an action is chosen only while walking or flying, and only when the target is
        // both visible and within FacingTarget's cone.
        if ((c.Action == (ushort)CreatureAction.Walking || c.Action == (ushort)CreatureAction.Flying)
            && _seams.CanSee(mon, c.Target) && _turning.FacingTarget(mon, c.Target))
            _decisions.ChooseAction(mon);
    }

    private void Greet(int mon, Creature c, byte row, in TurnFrame frame)
    {
        // The NPC first drops its target and LostSight. It retargets the leader only when no busy
        // time or per-leader wait holds it back.
        int leader = frame.BannerLeader[row];
        _decisions.SetTarget(mon, -1, 0); c.AiFlags &= ~CreatureFlags.LostSight;
        if (c.NpcBusyFor[leader] != 0 || c.Npc!.Value.BusyTime > 0 || c.NpcWait[leader] > 0) return;

        _decisions.SetTarget(mon, leader, 1);
        // Reach needed to keep contact is both radii, each raised to at least 512, plus 512, plus
        // 1024 when hovering, with a minimum of 2048. Radii of 300 and 700 give 512+700+512 =
        // 1724, which is raised to 2048.
        if (c.Action == (ushort)CreatureAction.Walking || c.Action == (ushort)CreatureAction.Flying)
        {
            float r = _world.CreatureObjects[mon].ModelRadius;
            if (X87.Below(r, 512.0)) r = GreetRadiusFloor;
            float o = _world.CreatureObjects[leader].ModelRadius;
            if (X87.Below(o, 512.0)) o = GreetRadiusFloor;
            float need = (float)((double)r + (double)o + 512.0);
            if ((c.Flags & MoveFlags.Hover) != 0) need = (float)((double)need + GreetFlyingExtra);
            if (X87.Below(need, 2048.0)) need = GreetReachMinimum;
            if (!_decisions.InRange(mon, leader, need)) c.AiFlags |= CreatureFlags.LostSight;
        }
        // The greeting fires once per leader, while the leader is closer than NpcGreetRange and in
        // view.
        Vec3 away = VectorMath.Delta(c.Position, _table[leader].Position);
        if (X87.Above(c.NpcGreetRange, (float)X87.Sqrt(VectorMath.Dot(away, away)))
            && c.NpcGreeted[leader] == 0 && _seams.NpcSees(mon, leader))
            _seams.NpcGreets(mon, leader);
    }

    /// <summary>
    /// Stored enchant times are multiplied by PhaseMultiplier × 0.0001 to get an expiry in game ms.
    /// Unexpired ones are stored back as the remaining time, so each call measures from the current
    /// gameMs. With a factor of 1, a stored 5000 at gameMs 16 becomes 4984.
    /// </summary>
    public void RunOutEnchants(int mon, Creature c, int gameMs, in TurnFrame frame)
    {
        if (!frame.Authority) return;
        bool any = false;
        int i = 0;
        // i advances only when an enchant is kept, so after a removal the same index is checked
        // again.
        while (i < c.EnchantCount)
        {
            float looks = (float)(frame.PhaseMultiplier * (double)Tenth1000);
            int expires = X87.Chop((double)(uint)c.EnchantTime[i] * (double)looks);
            if (gameMs >= expires) { _seams.RemoveEnchant(mon, i); any = true; }
            else { c.EnchantTime[i] = X87.ChopLowWord((expires - gameMs) / (double)looks); i++; }
        }
        // A single network state update covers every removal made in the call.
        if (any) _seams.NetState(mon);
    }

    /// <summary>
    /// FadeClock counts down by ms, and the level moves one step for each whole period elapsed. A
    /// clock at -20 with a period of 500 becomes 480 after one step; a long frame can take several
    /// steps.
    /// </summary>
    public void Fade(int mon, Creature c, WorldObject body, int ms)
    {
        c.FadeClock = (short)(c.FadeClock - ms);
        if (c.FadeClock > 0) return;
        int steps = 0;
        while (c.FadeClock <= 0) { c.FadeClock = (short)(c.FadeClock + c.FadePeriod); steps++; }
        while (steps-- > 0 && c.FadeDirection != 0)
        {
            if (c.FadeDirection > 0)
            {
                c.FadeLevel = (byte)(c.FadeLevel + 1);
                // Fading up stops once the level passes FadeTarget, which leaves it exactly at the
                // target.
                if ((sbyte)c.FadeLevel > (sbyte)c.FadeTarget)
                {
                    c.FadeDirection = 0; c.FadeClock = 0; c.FadeLevel = c.FadeTarget;
                    if ((c.AiFlags & 0x0400) != 0) { c.AiFlags = c.AiFlags & ~0x0480 | 0x80; body.LightFlags |= 8; }
                }
            }
            else
            {
                // Fading down stops at the target, but types with kind flag 0x04 never go below
                // level 4.
                sbyte end = (sbyte)c.FadeTarget;
                int t = c.Type is CreatureType ct && (ct.KindFlags & KindFadeFloorBit) != 0 && end < FadeFloorSmallType ? FadeFloorSmallType : end;
                c.FadeLevel = (byte)(c.FadeLevel - 1);
                if ((sbyte)c.FadeLevel < t) { c.FadeLevel = (byte)t; c.FadeDirection = 0; c.FadeClock = 0; }
            }
            SetTranslucency(body, (sbyte)c.FadeLevel);
        }
    }

    /// <summary>
    /// The level is clamped to 0..8 and stored in the high nibble of LightFlags, keeping the low
    /// nibble: level 5 over 0x03 gives 0x53.
    /// </summary>
    private static void SetTranslucency(WorldObject body, int level)
        => body.LightFlags = (byte)((body.LightFlags & 0x0F) | ((level < 0 ? 0 : level > 8 ? 8 : level) << 4));

    /// <summary>
    /// Shows the starting level at once. The clock starts at a full period, so the first step comes
    /// one period later.
    /// </summary>
    public void BeginFade(int mon, Creature c, WorldObject body, int direction, int level, int target, int period, in TurnFrame frame)
    {
        c.FadeLevel = (byte)level; c.FadeDirection = (sbyte)direction;
        c.FadePeriod = (short)period; c.FadeClock = (short)period;
        c.FadeTarget = (byte)target;
        SetTranslucency(body, (sbyte)c.FadeLevel);
        if (frame.MultiPlayer && frame.Controller) _seams.NetFade(mon);
    }

    /// <summary>
    /// Starts a one-time fade from the current translucency (raised to 4 for kind flag 0x04 types)
    /// up to level 8, at 500 ms per step; AiFlags bit 0x40 keeps it from restarting. When the fade
    /// has ended, the authority removes the creature, except in slots below 6.
    /// </summary>
    public void Vanish(int mon, Creature c, WorldObject body, in TurnFrame frame)
    {
        if ((c.AiFlags & 2) != 0) return;
        if ((c.AiFlags & 0x40) == 0)
        {
            c.AiFlags |= 0x40;
            int floor = c.Type is CreatureType t && (t.KindFlags & KindFadeFloorBit) != 0 ? FadeFloorSmallType : 0;
            BeginFade(mon, c, body, FadeUp, body.LightFlags >> 4 < floor ? floor : body.LightFlags >> 4, FadeDownTarget, FadePeriodMs, in frame);
        }
        if (c.FadeDirection == 0 && frame.Authority && mon >= 6) _seams.VanishRemove(mon);
    }

    /// <summary>
    /// Party slots and creatures that are not dead are skipped. A body on a tile sinks one unit
    /// every 100 ms until it is down to RiseLimit. Reaching that, FallStart running out, or types
    /// 20 and 23 showing their dying animation ends the sinking and starts a single vanish.
    /// </summary>
    public void SinkTheDead(int mon, Creature c, WorldObject body, int ms, in TurnFrame frame)
    {
        if (mon < 6 || c.Type is not CreatureType type || c.Action != (ushort)CreatureAction.Dead) return;
        bool finish = false;
        if (body.TileX != -1)
        {
            if (X87.Above(c.Position.Y, c.RiseLimit))
            {
                if (c.SinkClock > ms) c.SinkClock -= ms;
                else { Creature cc = c; Vec3 p = c.Position; p.Y = (float)((double)c.Position.Y + SinkStep); cc.Position = p; c.SinkClock = SinkPeriod; }
            }
            else { c.SinkClock = 0; finish = true; }
        }
        if (c.FallStart > ms) c.FallStart -= ms; else { c.FallStart = 0; finish = true; }

        short tid = type.TypeId;
        if (tid == TypeSinksLikeBodyA || tid == TypeSinksLikeBodyB)
        {
            if (c.AnimSeq == _seams.DyingAnimation(mon) || c.AnimSeqBack == _seams.DyingAnimation(mon)) finish = true;
        }
        if (finish && (c.AiFlags & CreatureFlags.VanishStarted) == 0 && (c.AiFlags & CreatureFlags.Gone) == 0)
        { Vanish(mon, c, body, in frame); c.AiFlags |= CreatureFlags.VanishStarted; }
    }

    /// <summary>
    /// Only types with eye frames blink. Type 87 always shows shut eyes and dead creatures show
    /// open eyes; living ones show a randomly drawn frame, or keep the current one when BlinkDraw
    /// draws none.
    /// </summary>
    private void Blink(int mon, Creature c, int ticks)
    {
        if ((c.Type.KindFlags & EyeTypeBit) == 0) return;
        int frame;
        if (c.Type.TypeId == EyesAlwaysShutType) frame = EyeShut;
        else if (c.DeathState != 0) frame = EyeOpen;
        else if (BlinkDraw(c, ticks) is int drawn) frame = drawn;
        else return;
        ShowEyes(mon, c, frame);
    }

    public void ShowEyes(int mon, Creature c, int frame)
    {
        SetEyes(c, frame);
        _seams.Eyes(mon, frame);
    }

    public static void ShutEyesAtLoad(Creature c)
    {
        if (c.Type is CreatureType t && (t.KindFlags & EyeTypeBit) != 0) ShutEyes(c);
    }

    public static void ShutEyes(Creature c) => SetEyes(c, EyeShut);

    /// <summary>
    /// Only frames below min(EyeParts, 9) exist. Both shown flags are cleared, where their frames
    /// exist, before the flag for the new frame is set, so frames 7 and 8 leave neither flag set.
    /// </summary>
    private static void SetEyes(Creature c, int frame)
    {
        int shapes = c.EyeParts >= EyePartsMost ? EyePartsMost : c.EyeParts;
        if (EyeShut < shapes) c.EyeShutShown = 0;
        if (EyeOpen < shapes) c.EyeOpenShown = 0;
        if (frame == EyeShut && frame < shapes) { c.EyeShutShown = 1; return; }
        if (frame == EyeOpen && frame < shapes) c.EyeOpenShown = 1;
    }

    /// <summary>
    /// When shut eyes are shown, the chance to reopen is one in 16/ticks (one in 8 at 2 ticks), and
    /// the frame is 6, 7 or 8. When open eyes are shown, the result is shut. Otherwise eyes shut
    /// with a chance of one in 8/ticks. With zero ticks, only the open-to-shut step happens.
    /// </summary>
    public int? BlinkDraw(Creature c, int ticks)
    {
        if (c.EyeShutShown != 0)
        {
            if (ticks == 0 || _random.Next(EyeTypeBit / ticks) != 0) return null;
            return EyeOpen + _random.Next(3);
        }
        if (c.EyeOpenShown != 0) return EyeShut;
        if (ticks != 0 && _random.Next(8 / ticks) == 0) return EyeShut;
        return null;
    }

    /// <summary>
    /// Moves ShadowOffset toward zero by ms × 0.768 per call, 12.288 for a 16 ms frame. Once the
    /// offset is within that amount, it snaps to 0, HasPositionOffset is cleared and Shadow is
    /// notified.
    /// </summary>
    private void EaseShadow(int mon, Creature c, WorldObject body, int ms)
    {
        if ((c.AiFlags & CreatureFlags.HasPositionOffset) == 0) return;
        float amount = (float)(ms * ShadowRate * ShadowScale);
        body.Visible = 1;
        if (!X87.BelowOrEqual(c.ShadowOffset, amount)) { c.ShadowOffset = (float)((double)c.ShadowOffset - amount); return; }
        if (!X87.BelowOrEqual(-amount, c.ShadowOffset)) { c.ShadowOffset = (float)((double)c.ShadowOffset + amount); return; }
        c.ShadowOffset = 0f; c.AiFlags &= ~CreatureFlags.HasPositionOffset;
        _seams.Shadow(mon);
    }

    /// <summary>
    /// A listed NPC is held only while NpcStopMs is positive and every party member is at least
    /// reach away. The shift applies after the addition, so reach is (ViewDistance + 1) × 1024,
    /// e.g. 4096 for a view distance of 3. An empty party means the NPC is held.
    /// </summary>
    public bool NpcHeld(int mon, Creature c, in TurnFrame frame)
    {
        if (frame.NpcStopMs <= 0 || !frame.NpcsStopped.Contains((short)mon)) return false;
        double reach = frame.ViewDistance + 1 << 10;
        foreach (int member in _world.Party)
        {
            Vec3 away = VectorMath.Delta(c.Position, _table[member].Position);
            if (X87.Above(reach, (float)X87.Sqrt(VectorMath.Dot(away, away)))) return false;
        }
        return true;
    }

    /// <summary>
    /// Submerged is cleared on every call; the rest runs only on the authority for living
    /// creatures. Out of water, or with the mouth above WaterY, air below AirMax is refreshed.
    /// </summary>
    public void Breathe(int mon, Creature c, int gameMs, in TurnFrame frame)
    {
        c.Flags2 &= ~MoveFlags2.Submerged;
        if (!frame.Authority || c.DeathState != 0) return;

        bool isMember = mon < 6;
        if ((c.Flags & MoveFlags.InWater) == 0)
        {
            if (c.AirMax > c.Air) Refreshed(mon, isMember);
            return;
        }

        // A marched party member measures from its banner leader's height. The mouth is at height
        // + Y − (roll + 192), where the roll is height/2 × SwimRoll × 128/32768.
        int height = X87.Chop(isMember && (c.AiFlags & CreatureFlags.Marched) != 0
            ? _table[frame.BannerLeader[c.Group]].Height : c.Height);
        float roll = 0f;
        if (isMember && frame.SwimRollEnabled && frame.SwimRoll[mon] != 0f)
            roll = (float)(height / 2 * (double)frame.SwimRoll[mon] * SwimRollScale);
        if (!X87.Below(height + (double)c.Position.Y - (float)(roll + MouthOffset), c.WaterY))
        {
            if (c.AirMax > c.Air) Refreshed(mon, isMember);
            return;
        }

        c.Flags2 |= MoveFlags2.Submerged;
        // Air is charged once per 4000 ms of frame time spent underwater.
        if (c.AirClock > frame.Walk.FrameMs) { c.AirClock -= frame.Walk.FrameMs; return; }
        c.AirClock = AirClockPeriod;

        int used = AirUse;
        // While ramping, the charge waits until the accumulated game time, scaled by
        // PhaseMultiplier × 0.0001, reaches AirUse. AirDamage is reset only when a charge is made.
        if (frame.Walk.Ramping)
        {
            c.AirDamage += gameMs;
            if (used > X87.Chop(c.AirDamage / (frame.PhaseMultiplier * (double)Tenth1000))) used = 0;
        }
        if (used != 0) { _seams.UseAir(mon, used); c.AirDamage = 0; }

        // Types with kind flag 0x08 never run out of air and make no bubbles; marched creatures
        // make no bubbles either.
        bool churn = (c.AiFlags & CreatureFlags.Marched) == 0;
        if (c.Type is CreatureType type && (type.KindFlags & 0x08) != 0)
        { c.Air = c.AirMax; churn = false; }
        // Air at or below zero is clamped to 0 and drowns the creature, skipping the party update.
        if (c.Air <= 0)
        { c.Air = 0; _seams.Drown(mon); return; }
        if (churn) _seams.Bubbles(mon);

        if (isMember) { _party.PanelDirty[mon] = true; _seams.NetState(mon); }
    }

    private void Refreshed(int mon, bool isMember)
    {
        _seams.RefreshAir(mon);
        if (isMember) { _party.PanelDirty[mon] = true; _seams.NetState(mon); }
    }
}
