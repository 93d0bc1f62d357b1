namespace QUAVIRA.Core.Items;

/// <summary>
/// The world reads the charge step reaches through.
/// </summary>
public interface IChargeSeams
{
    /// <summary>
    /// A yes or no read per member, for the charge step.
    /// </summary>
    bool ReadiesHere(int member);
}
