namespace QUAVIRA.Core.Fight;

/// <summary>
/// The world the spell helper reaches.
/// </summary>
public interface ISpellHelperSeams : ISpellHelperWorldSeams
{
    /// <summary>Refresh a creature's air.</summary>
    void RefreshAir(int mon);
}

/// <summary>
/// The slice of the shared world the spell helper reaches.
/// </summary>
public interface ISpellHelperWorldSeams
{
    /// <summary>A sound at a place.</summary>
    void SoundAt(int sound, Vec3 place);
}
