/*
 * Byte-sized enum of three music commands, with None as the zero default.
 */
namespace QUAVIRA.HostApi;

public enum MusicAction : byte
{
    None,
    Play,
    Stop,
}
