/*
 * When a trigger fires: on any change, on set, or on clear.
 */
namespace QUAVIRA.Content.Triggers;

public enum TriggerMode : byte
{
    OnAnyChange = 0,
    OnSet       = 1,
    OnClear     = 2,
}
