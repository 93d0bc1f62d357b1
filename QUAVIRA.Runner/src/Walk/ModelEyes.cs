using QUAVIRA.Content.Models;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The group count is cast to byte, so only its low 8 bits are kept: 300 becomes 44.
/// </summary>
public static class ModelEyes
{
    /// <summary>The group count of the model's first part, or zero when the model
    /// has no parts.</summary>
    public static byte Parts(Model? model) =>
        model is { Parts.Count: > 0 } ? (byte)model.Parts[0].GroupCount : (byte)0;
}
