namespace QUAVIRA.Core.Creatures;

///<summary>
/// Finds how much of a jump heading is achievable to keep jumping on ships.
/// </summary>
public sealed class ShipTurning
{
    private CreatureTable _table;
    private QUAVIRA.Core.World.ObjectWorld _world;
    private IShipSeams _seams;

    private const double Halving = 0.5;

    ///<summary>
    /// The share is not jumped below one degree.
    /// </summary>
    private const double SmallestStep = 1;

    public ShipTurning(CreatureTable table, QUAVIRA.Core.World.ObjectWorld world, IShipSeams seams)
    {
        _table = table;
        _world = world;
        _seams = seams;
    }

    /// <summary>
    /// Finds a share of a heading, and turns the creature as far as the baseline allows.
    /// </summary>
    /// <remarks>
    /// The first try asks for the whole jump, then for successively smaller
    /// shares.
    /// </remarks>
    public void Rotate(int slot, float heading)
    {
        Physics.Creature creature = _table[slot];
        // The jump is the signed gap from the chopped current yaw to the chopped wanted heading;
        // it is handed to the seam as a relative turn.
        float jump = PartyMovement.CreatureMotion.AngleDifference(X87.Chop(heading), X87.Chop(creature.Angles.Y));
        bool trimmed = false;
        do
        {
            // The seam returns the absolute yaw it allowed. Only then are the angles, the matrix
            // and the object's heading updated, so a refused try changes nothing.
            if (_seams.RotateBody(slot, jump, out float rotation))
            {
                creature.Angles = new(creature.Angles.X, rotation, creature.Angles.Z);
                PartyMovement.CreatureMotion.UpdateMatrix(creature);
                _world.CreatureObjects[slot].Heading = rotation;
                _seams.BodyTurned();
                // Only an untrimmed first try ends the loop on success. After any halving, each
                // accepted share is applied and halving goes on until the step drops under one
                // degree.
                if (!trimmed)
                {
                    break;
                }
            }
            // Example: a refused 10 degree jump tries 5, 2.5 and 1.25, and stops before 0.625.
            jump *= (float)Halving;
            trimmed = true;
        }
        while (X87.BelowOrEqual(SmallestStep, X87.Abs(jump)));
    }
}
