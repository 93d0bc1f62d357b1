/*
 * Byte-sized enum of two pick sources, with Classic as the zero default.
 */
namespace QUAVIRA.HostApi;

public enum PickSource : byte
{
    Classic,
    Tactical,
}
