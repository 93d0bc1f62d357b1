using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Sound;

/// <summary>
/// Chooses the party's locomotion sound — wading, swimming, a mount's walk or
/// run, running — with the gasps and the ship's creak beside it, and switches
/// the looped movement sound and the cart's sound when they change.
/// </summary>
public sealed class MovementSounds(
    MoveSounds state,
    WorldSounds sounds,
    GameRandom random,
    Func<int, bool> female,
    Func<int> frameMs,
    int spoke)
{
    private const int Unset = -1;

    private const int WadeIndoors = 49;
    private const int WadeBsp = 685;
    private const int WadeOutdoors = 683;
    private const int Swim = 684;
    private const int HorseWalk = 677;
    private const int HorseRun = 678;
    private const int RunIndoors = 688;
    private const int ShipCreak = 695;
    private const int ShipCreakOne = 697;
    private const int GaspMale = 662;
    private const int GaspFemale = 665;
    private const float SoundStep = 16;
    private const double WadeLevel = 1512;
    private const int RiggSpan = 3500;
    private const int PantSpan = 5000;
    private const int ShipSpoke = 9;

    /// <summary>
    /// Picks the movement sound for the facts and switches the looped sound
    /// played for the party's member when it changed.
    /// </summary>
    public void Choose(MovementSoundFacts f)
    {
        // Wanted runs before this assignment, so when InWater reads NewMove it sees the previous
        // frame's pick.
        state.NewMove = Wanted(f);
        Switch(f.Member);
    }

    public void Cart(int creature, int sound)
    {
        state.CartCreature = creature;
        state.NewCart = sound;
    }

    /// <summary>
    /// Switches the cart's sound: stops the one playing when it changed and
    /// starts the new one for its creature.
    /// </summary>
    public void CartFrame()
    {
        if (state.Cart != state.NewCart)
        {
            if (state.CartDuplicate >= 0)
            {
                sounds.Stage.Stop(state.CartDuplicate);
                state.CartDuplicate = Unset;
            }

            state.Cart = state.NewCart;
            if (state.NewCart != Unset && state.CartCreature != Unset)
            {
                state.CartDuplicate = sounds.Stage.Play(
                    state.NewCart,
                    place: SoundPlace.Creature,
                    obj: state.CartCreature,
                    offset: default,
                    looping: true,
                    extra: 0f,
                    voice: 0);
            }
        }

        // NewCart is reset every frame, so Cart must be called each frame. One frame without it
        // stops the cart's sound at the next CartFrame.
        state.NewCart = Unset;
    }

    private int Wanted(MovementSoundFacts f)
    {
        if (f.Water != PartyMovement.Water.Dry
            && !X87.Below(f.WaterY + WadeLevel, f.FeetY))
        {
            return InWater(f);
        }

        // A mount that moves less than 16 plays no hoof sound and falls through to the running
        // check.
        if (f.AnimalMount && X87.AboveOrEqual(f.Length, 16))
        {
            return f.Running ? HorseRun : HorseWalk;
        }

        if (f.Running && X87.AboveOrEqual(f.FlatLength, SoundStep))
        {
            if (Ticked(state.PantTimer, PantSpan, t => state.PantTimer = t))
            {
                Gasp(f.Member);
            }

            // Area -1 picks 689, the sound right after RunIndoors.
            return RunIndoors + (f.Area == -1 ? 1 : 0);
        }

        // Not running resets the rigging clock. If the pant clock was counting, it ends with a
        // gasp half the time.
        state.RiggTimer = 0;
        if (state.PantTimer != 0)
        {
            state.PantTimer = 0;
            if (random.Next(2) != 0)
            {
                Gasp(f.Member);
            }
        }

        return Unset;
    }

    private int InWater(MovementSoundFacts f)
    {
        if (f.Water == PartyMovement.Water.Bsp)
        {
            return WadeBsp;
        }

        // A negative head depth means swimming. With spoke 9 no looped swim plays; a single swim
        // sound comes each time the rigging clock runs out.
        if (f.HeadDepth < 0)
        {
            if (spoke != ShipSpoke)
            {
                return Swim;
            }

            if (Ticked(state.RiggTimer, RiggSpan, t => state.RiggTimer = t))
            {
                sounds.Creature(Swim, f.Member);
            }

            return Unset;
        }

        // The previous frame was swimming, so leaving the water for wading gasps once.
        if (state.NewMove == Swim)
        {
            Gasp(f.Member);
        }

        if (f.Ship)
        {
            if (Ticked(state.RiggTimer, RiggSpan, t => state.RiggTimer = t))
            {
                sounds.Creature(ShipCreakOne, f.Member);
            }

            return ShipCreak;
        }

        return f.Area != -1 ? WadeIndoors : WadeOutdoors;
    }

    /// <summary>
    /// A clock counted down by the frame: a zero clock draws its span and
    /// waits, a running one counts down, and one that runs out draws its span
    /// again. The result is whether it ran out.
    /// </summary>
    private bool Ticked(int timer, int span, Action<int> set)
    {
        // The first call only arms the clock; with span 3500 it waits 3500 to 6999 ms. So the
        // first gasp or creak comes at least one span after it starts.
        if (timer == 0)
        {
            set(random.Next(span) + span);
            return false;
        }

        if (timer > frameMs())
        {
            set(timer - frameMs());
            return false;
        }

        set(random.Next(span) + span);
        return true;
    }

    private void Gasp(int member) => sounds.Creature(female(member) ? GaspFemale : GaspMale, member);

    private void Switch(int member)
    {
        if (state.Move == state.NewMove)
        {
            return;
        }

        // The old duplicate is stopped before the new one starts, so at most one looped movement
        // sound plays.
        if (state.MoveDuplicate >= 0)
        {
            sounds.Stage.Stop(state.MoveDuplicate);
            state.MoveDuplicate = Unset;
        }

        state.Move = state.NewMove;
        if (state.NewMove != Unset)
        {
            state.MoveDuplicate = sounds.Stage.Play(
                state.NewMove,
                place: SoundPlace.Creature,
                obj: member,
                offset: default,
                looping: true,
                extra: 0f,
                voice: 0);
        }
    }
}
