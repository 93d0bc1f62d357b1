/*
 * Numbers ten building screen commands from 0, with None as zero.
 */
namespace QUAVIRA.Core.Screens;

public enum BuildingCommand
{
    None = 0,
    DragMember = 1,
    Member = 2,
    Ball = 3,
    StepMember = 4,
    DialogSkull = 5,
    Answer = 6,
    Item = 7,
    Arrow = 8,
    Patient = 9,
}
