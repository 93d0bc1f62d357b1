using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// A creature body's entry into the world: ends_new_enemy (0x004283D0). Clears the table entry,
/// copies the species record, builds the model, initialises, files into the engine's per-cell
/// registry, attaches the loot, dresses, then the burial/wait/death specials, then NPC
/// registration.
/// </summary>
public sealed class CreatureEntrance
{
    private readonly CreatureTable _table;
    private readonly ICreatureEntranceSeams _seams;

    private const int StaysWhereSet = 8;
    private const int Burrows = 16;
    private const int Searched = 64;
    private const int NoHold = 32;
    private const int Waits = 1;
    private const int FadesIn = 4;
    private const int LiesDead = 2;
    private const float HoldRadius = 4096f;
    private const double ShadowBelow = -512d;
    private const float LiftScale = 2f;
    private const int WaitAnimation = 250;
    private const int WaitingAction = 13;
    private const int WaitingArgument = 14;
    private const int DeadCause = 26;
    private const int DeadAction = 7;
    private const int DeadState = 3;
    private const int FadeLevel = 8;
    private const int FadePeriodMs = 500;
    private const int MostActiveNpcs = 128;

    /// <param name="seams">The glue that draws and counts the body, and that decides what a wait or a death costs.</param>
    public CreatureEntrance(CreatureTable table, ICreatureEntranceSeams seams)
    {
        _table = table;
        _seams = seams;
    }

    /// <summary>Bodies counted against the engine's cap of 127.</summary>
    public int ActiveNpcs { get; set; }

    /// <param name="at">New placement.</param>
    /// <param name="angles">Yaw-only.</param>
    /// <param name="flags">
    /// 1 = wait; 2 = lie dead; 4 = fade in; 8 = stays where set; 16 = burrows; 32 = no hold;
    /// 64 = already searched.
    /// </param>
    /// <param name="spoke">With flag 64 unset, a burrowing body only goes under ground for 0, 3 or 11.</param>
    public void Enter(int mon, int kind, Vec3 at, Vec3 angles, int flags, int spoke)
    {
        _seams.Clear(mon);
        _seams.LoadRecord(mon, kind);
        // Pitch and roll are dropped before the model and init ever see them.
        angles = new Vec3(0f, angles.Y, 0f);
        _seams.LoadBody(mon, kind, angles);
        _seams.Init(mon, kind, at, angles);
        Creature c = _table[mon];
        // Flag 8 keeps the given position, and any other body is adjusted through AdjustBase.
        if ((flags & StaysWhereSet) == 0)
        {
            c.Position = _seams.AdjustBase(c.Position);
        }
        _seams.File(mon);
        _seams.MakeLoot(mon);
        _seams.Dress(mon, flags);
        // A flag value of 0 skips every special.
        if (flags != 0)
        {
            // Bury runs first because it can add flag 1, so a buried body also takes the wait
            // pose. LieDead runs last and overwrites the wait's action fields when both apply.
            flags = Bury(mon, c, flags, spoke);
            Wait(mon, c, flags);
            if ((flags & FadesIn) != 0)
            {
                _seams.Fade(mon, -1, FadeLevel, 0, FadePeriodMs);
            }
            LieDead(mon, c, flags);
        }
        if (c.Species != 0)
        {
            ActiveNpcs++;
            // The count rises before the check, so the 128th counted body throws before EnterNpc
            // runs.
            if (ActiveNpcs >= MostActiveNpcs)
            {
                throw new InvalidOperationException("more than 127 active NPCs (the original's D6Err_)");
            }
            _seams.EnterNpc(mon);
        }
    }

    private int Bury(int mon, Creature c, int flags, int spoke)
    {
        // Here && binds before ||. The body burrows only with flag 16, and then only when flag 64
        // is set or spoke is 0, 3 or 11.
        if ((flags & Burrows) == 0 || (flags & Searched) == 0 && spoke != 0 && spoke != 3 && spoke != 11)
        {
            return flags;
        }
        if (!_seams.MayWaitUnderGround(mon))
        {
            return flags;
        }
        var renderer = _seams.Body(mon);
        c.AiFlags |= 0x400000;
        // A ModelLift of 100 gives -200 - 512 = -712.
        c.ShadowOffset = (float)(-(renderer.ModelLift * 2d) + ShadowBelow);
        renderer.Visible = 0;
        // A buried body also waits.
        flags |= Waits;
        renderer.ShadowTexture = 255;
        if ((flags & NoHold) == 0)
        {
            _seams.Hold(mon, HoldRadius);
        }
        return flags;
    }

    private void Wait(int mon, Creature c, int flags)
    {
        if ((flags & Waits) == 0)
        {
            return;
        }
        _seams.PlayAnimation(mon, WaitAnimation, _seams.ReadyAnimation(mon, 0));
        c.Action = WaitingAction;
        c.ActionArg = WaitingArgument;
        c.Gait = 0;
        unchecked { c.PhaseClock = 0; }
        // This is read after PlayAnimation, so it records the sequence current once the wait
        // animation starts.
        c.ActionAnimation = c.AnimSeq;
    }

    private void LieDead(int mon, Creature c, int flags)
    {
        if ((flags & LiesDead) == 0)
        {
            return;
        }
        _seams.PlayAnimation(mon, _seams.DeadDownAnimation(mon), -1);
        c.Gait = 0;
        c.HitPoints = 0;
        c.Action = DeadAction;
        c.ActionArg = 7;
        c.ActionAnimation = c.AnimSeq;
        unchecked { c.PhaseClock = 0; }
        c.DeathState = DeadState;
    }
}
