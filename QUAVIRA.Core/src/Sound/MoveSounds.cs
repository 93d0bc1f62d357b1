namespace QUAVIRA.Core.Sound;

/// <summary>
/// The held movement sounds: the movement sound playing and its duplicate,
/// the cart's sound with its own and its creature, and the pant and rigging
/// clocks.
/// </summary>
public sealed class MoveSounds(IMoveSoundSeams seams)
{
    private const int None = -1;

    public int Move { get; set; } = None;
    public int NewMove { get; set; } = None;
    public int MoveDuplicate { get; set; } = None;
    public int Cart { get; set; } = None;
    public int NewCart { get; set; } = None;
    public int CartDuplicate { get; set; } = None;
    public int CartCreature { get; set; } = None;
    public int PantTimer { get; set; }
    public int RiggTimer { get; set; }

    /// <summary>
    /// Stops the movement sound and the cart's sound if they play, and resets
    /// both to none.
    /// </summary>
    public void Kill()
    {
        if (MoveDuplicate >= 0)
        {
            // The seams get the sound number as well as its duplicate.
            seams.StopDuplicate(Move, MoveDuplicate);
            MoveDuplicate = None;
        }

        // Both are set to none, so the next chosen sound starts afresh. The pant and rigging
        // clocks are left as they are.
        NewMove = Move = None;

        if (CartDuplicate >= 0)
        {
            seams.StopDuplicate(Cart, CartDuplicate);
            CartDuplicate = None;
        }

        NewCart = Cart = None;
    }
}
