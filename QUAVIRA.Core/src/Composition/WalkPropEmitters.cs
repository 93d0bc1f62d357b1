using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;
namespace QUAVIRA.Core.Composition;

/// <summary>The prop emitters the scripts control: Mystic Fire (record 29) makes a twiddle-switched
/// source, Black Fire (78) always burns (rising 1K).</summary>
public sealed class WalkPropEmitters
{
    private PropEmitters _props;
    private const int MysticFire = 29;
    private const int BlackFire = 78;
    private const int FireType = 20;
    private const int MysticPicture = 0;
    private const int BlackPicture = 1;
    private const float BlackFireRise = 1024;
    private const int SwitchTwiddle = 1;

    public WalkPropEmitters(PropEmitters props)
    {
        _props = props;
        _effects = new Dictionary<int, int>();
        _switched = new HashSet<int>();
    }

    /// <summary>Level start: create the emitters (all earlier emitters destroyed first).</summary>
    public void Start(IReadOnlyDictionary<int, WorldObject> objects, IReadOnlyDictionary<int, StartingProp> records)
    {
        // Everything from the previous start is destroyed and both maps cleared first, so a
        // restarted level keeps no stale emitter or slot entry.
        _props.DestroyAll();
        _effects.Clear();
        _switched.Clear();
        // Going in slot order makes emitters get created in the same order on every start,
        // whatever the dictionary order.
        foreach (var (slot, prop) in objects.OrderBy(o => o.Key))
        {
            if (!records.TryGetValue(slot, out var record)
                || (record.Record != MysticFire && record.Record != BlackFire))
                continue;
            var up = new Vec3(0, 1, 0);
            // Black fire burns BlackFireRise above its prop. A prop at Y 200 burns at 1224.
            int effect = record.Record == BlackFire
                ? _props.Create(FireType, prop.Position with { Y = prop.Position.Y + BlackFireRise },
                    up, BlackPicture, texture1: -1, texture2: -1, on: true)
                : _props.Create(FireType, prop.Position, up, MysticPicture,
                    texture1: -1, texture2: -1, on: true);
            // -1 means no emitter was made. The slot gets no entry, so Twiddle ignores it.
            if (effect == -1)
                continue;
            _effects[slot] = effect;
            if (record.Record == MysticFire)
            {
                _switched.Add(slot);
                // A hidden mystic fire starts switched off.
                if (prop.Visible == 0)
                    _props.Activate(effect, false);
            }
        }
    }

    /// <summary>Twiddle: what==1 switches the flame off or on.</summary>
    public void Twiddle(int slot, int what, int on)
    {
        // Only mystic fires are in _switched, so black fire is never switched. Any nonzero on
        // lights the flame.
        if (what == SwitchTwiddle && _switched.Contains(slot) && _effects.TryGetValue(slot, out var effect))
            _props.Activate(effect, on != 0);
    }

    /// <summary>The emitter created for each source prop, by slot.</summary>
    private readonly Dictionary<int, int> _effects;

    private readonly HashSet<int> _switched;
}
