/*
 * Declares roster storage: parallel place and value arrays, reads and writes of member records by
 * slot, and a header write.
 */
using QUAVIRA.Core.Characters;

using QUAVIRA.Core.Physics;


namespace QUAVIRA.Core.Screens;

public interface IRoster
{
    /// <summary>
    /// Places and Values are exposed as arrays, so callers can change their elements in place.
    /// </summary>
    int[] Places { get; }
    int[] Values { get; }

    PartyMember Read(int slot);

    void Write(int slot, PartyMember member, int value);

    void WriteRecord(int slot, PartyMember member);

    void WriteHeader();
}
