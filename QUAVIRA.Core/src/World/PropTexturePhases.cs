using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// Pairs the drawn prop texture phases with their owning objects in creation order,
/// handing each owner as many phases as it has texture frames.
/// </summary>
public sealed class PropTexturePhases
{
    private readonly List<short> _drawn = [];
    private readonly List<WorldObject> _owners = [];
    private int _used;
    private int _next;

    public void Drawn(IEnumerable<short> phases)
    {
        _drawn.AddRange(phases);
        Pair();
    }

    public void Owner(WorldObject body)
    {
        _owners.Add(body);
        Pair();
    }

    private void Pair()
    {
        // Owners are served strictly in order, so one still waiting for phases blocks the owners
        // after it. Either call may complete a pairing.
        while (_next < _owners.Count && _drawn.Count - _used >= _owners[_next].TextureFrames.Count)
        {
            var body = _owners[_next++];
            body.TexturePhases = _drawn.Skip(_used).Take(body.TextureFrames.Count).ToArray();
            _used += body.TexturePhases.Length;
        }
    }
}
