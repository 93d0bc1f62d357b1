/*
 * A dice roll and its bounds: 2 dice of 6 sides plus 1 gives 3 to 13.
 */
namespace QUAVIRA.Content.Records;

public readonly record struct DiceRoll(int Count, int Sides, int Bonus)
{
    public int Minimum => Count + Bonus;
    public int Maximum => Count * Sides + Bonus;
}
