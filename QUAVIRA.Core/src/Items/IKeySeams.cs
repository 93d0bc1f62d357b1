namespace QUAVIRA.Core.Items;

/// <summary>
/// The lines a key use says.
/// </summary>
public interface IKeySeams
{
    /// <summary>
    /// The KeyTalk values are explicit and sparse, so pass only named members.
    /// </summary>
    void Talk(int member, KeyTalk line);
}
