namespace QUAVIRA.Core.Fight;

/// <summary>
/// Illegal riding states: the mount or the rider is missing from the record of it.
/// </summary>
public enum RidingFault
{
    /// <summary>
    /// Handed to IFightDeedWorldSeams.RidingInconsistent. The members take 0 and 1 by declaration
    /// order, so add new faults after these.
    /// </summary>
    MountHasNoIndex,
    RiderNotOnMount,
}
