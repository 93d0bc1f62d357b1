/*
 * Numbers eight item operations, with Close at 0 and Repair at 7.
 */
namespace QUAVIRA.Core.Screens;

public enum ItemOperation
{
    Close = 0,
    Drop = 1,
    Read = 2,
    Divide = 3,
    GatherAll = 4,
    Use = 5,
    Identify = 6,
    Repair = 7,
}
