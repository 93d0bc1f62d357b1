namespace QUAVIRA.Runner.Flow;

/// <summary>Told where each walk the flow starts comes from.</summary>
public interface IWalkStartNote
{
    /// <summary>The next walk starts from this save.</summary>
    void FromSave(byte[] save);

    /// <summary>The next walk starts from no save; <paramref name="where"/> says what made it.</summary>
    void FromElsewhere(string where);
}
