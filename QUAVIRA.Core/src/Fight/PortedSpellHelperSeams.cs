using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Fight;

/// <summary>What the air blade and any other helper object needs: the sound
/// that follows its place, and a member's air sack refilled.</summary>
public sealed class PortedSpellHelperSeams : ISpellHelperSeams, ISpellHelperWorldSeams
{
    private readonly ISpellHelperWorldSeams _inner;
    private readonly AirSupply _air;

    public PortedSpellHelperSeams(ISpellHelperWorldSeams inner, AirSupply air)
    {
        _inner = inner;
        _air = air;
    }

    public void SoundAt(int sound, Vec3 place) => _inner.SoundAt(sound, place);

    /// <summary>
    /// Air refills go to the ported air supply. Only the placed sound still reaches the imported
    /// layer.
    /// </summary>
    public void RefreshAir(int mon) => _air.Refresh(mon);
}
