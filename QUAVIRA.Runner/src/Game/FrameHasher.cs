using System.Runtime.InteropServices;
using QUAVIRA.HostApi;

namespace QUAVIRA.Game;

/// <summary>
/// A frame's 64-bit FNV-1a digest over everything the host is handed to show and play — the
/// frame's own numbers, the scene, the screen, the party, the sounds and the music — read
/// through the frame's buffers, never their addresses, so two runs that show the same give the
/// same value. The hosts fold the digests in frame order with <see cref="Combine"/>, from the
/// FNV offset basis.
/// </summary>
public static class FrameHasher
{
    const ulong Basis = 14695981039346656037UL;
    const ulong Prime = 1099511628211UL;

    /// <summary>The frame's digest; the buffers it points into must still be open.</summary>
    public static ulong Hash(ref readonly FrameOutput output)
    {
        ulong h = Basis;
        Add(ref h, output.FrameNumber);
        Add(ref h, output.StateHash);
        Add(ref h, output.CursorShape);
        Add(ref h, output.Ended);
        Scene(ref h, output.Scene);
        Screen(ref h, output.Screen);
        Party(ref h, output.Party);
        Sounds(ref h, output.Sounds);
        Add(ref h, output.Music.Action);
        Add(ref h, output.Music.Track);
        return h;
    }

    /// <summary>Folds one frame's digest into the running value, its bytes low first.</summary>
    public static ulong Combine(ulong running, ulong hash)
    {
        Add(ref running, hash);
        return running;
    }

    static void Scene(ref ulong h, in SceneFrame scene)
    {
        Add(ref h, scene.TimeMs);
        Add(ref h, scene.Spoke);
        Add(ref h, scene.InteriorBspId);
        Add(ref h, scene.Camera);
        Atmosphere(ref h, scene.Atmosphere);
        Add(ref h, scene.ObjectCount);
        foreach (ref readonly var o in scene.ObjectSpan)
            Object(ref h, o);
        Add(ref h, scene.FarObjectCount);
        foreach (ref readonly var o in scene.FarObjectSpan)
            Object(ref h, o);
        // These records are made of four-byte fields alone, so their bytes hold no padding.
        AddAll(ref h, scene.PlacementSpan);
        AddAll(ref h, scene.ModelSpan);
        AddAll(ref h, scene.LightSpan);
        AddAll(ref h, scene.ShadowSpan);
        AddAll(ref h, scene.ShadowVertexSpan);
        Add(ref h, scene.SpriteCount);
        foreach (ref readonly var s in scene.SpriteSpan)
        {
            Add(ref h, s.Position);
            Add(ref h, s.Item);
            Add(ref h, s.Frame);
            Add(ref h, s.Width);
            Add(ref h, s.Height);
            Add(ref h, s.Blend);
            Add(ref h, s.Alpha);
            Add(ref h, s.Shape);
            Add(ref h, s.To);
            Add(ref h, s.Turn);
        }
        AddAll(ref h, scene.BitmapSpan);
        Add(ref h, scene.PartyCount);
        Add(ref h, scene.Water.Width);
        Add(ref h, scene.Water.Height);
        AddAll(ref h, scene.Water.TileSpan);
        AddAll(ref h, scene.Water.WaveSpan);
    }

    static void Atmosphere(ref ulong h, in SceneAtmosphere a)
    {
        Add(ref h, a.FogColor);
        Add(ref h, a.FogPercent);
        Add(ref h, a.WorldClock);
        Add(ref h, a.WavePhase);
        Add(ref h, a.SkyType);
        Add(ref h, a.Underwater);
        Add(ref h, a.HasSky);
        Add(ref h, a.SkyColor);
        Add(ref h, a.SkyPercent);
        Add(ref h, a.StarBrightness);
        Add(ref h, a.LightFullOff);
        Add(ref h, a.LightFadeOff);
        Add(ref h, a.YonDistance);
        Add(ref h, a.SkyDim.StartColumn);
        Add(ref h, a.SkyDim.Color);
    }

    static void Object(ref ulong h, in SceneObject o)
    {
        Add(ref h, o.Id.Value);
        Add(ref h, o.Kind);
        Add(ref h, o.ModelId);
        Add(ref h, o.Position);
        Add(ref h, o.Orientation);
        Add(ref h, o.Frame);
        Add(ref h, o.Translucency);
        Add(ref h, o.Visible);
        Add(ref h, o.Light);
        Add(ref h, o.PointLight);
        Add(ref h, o.Parent.Value);
        Add(ref h, o.AttachPoint);
        Add(ref h, o.TexturePhases);
        Add(ref h, o.HiddenGroups);
        Add(ref h, o.Fit);
        Add(ref h, o.FullyLit);
    }

    static void Screen(ref ulong h, in ScreenFrame screen)
    {
        Add(ref h, screen.Kind);
        Add(ref h, screen.PictureSet);
        Add(ref h, screen.Picture);
        Add(ref h, screen.WideColumns);
        Add(ref h, screen.ElementCount);
        foreach (ref readonly var e in screen.ElementSpan)
        {
            Add(ref h, e.Command);
            Add(ref h, e.Argument);
            Add(ref h, e.Left);
            Add(ref h, e.Top);
            Add(ref h, e.Right);
            Add(ref h, e.Bottom);
            Add(ref h, e.Kind);
            Add(ref h, e.Pressed);
            Add(ref h, e.Variant);
            Text(ref h, screen.TextOf(e));
        }
    }

    static void Party(ref ulong h, in ScreenParty party)
    {
        Add(ref h, party.Given);
        foreach (ref readonly var m in party.MemberSpan)
        {
            Text(ref h, party.NameOf(m));
            Add(ref h, m.Portrait);
            Add(ref h, m.DeadPortrait);
            Add(ref h, m.HitPoints);
            Add(ref h, m.MostHitPoints);
            Add(ref h, m.SecondBar);
            Add(ref h, m.MostSecondBar);
            Add(ref h, m.Role);
            Add(ref h, m.Armour);
            Add(ref h, m.Jewel);
            Add(ref h, m.LifeIcon);
            Add(ref h, m.LevelUp);
            Add(ref h, m.Steered);
        }
    }

    static void Sounds(ref ulong h, in SoundFrame sounds)
    {
        Add(ref h, sounds.RequestCount);
        foreach (ref readonly var r in sounds.RequestSpan)
        {
            Add(ref h, r.Action);
            Add(ref h, r.Voice);
            Add(ref h, r.Sound);
            Add(ref h, r.Kind);
            Add(ref h, r.Volume);
            Add(ref h, r.Pan);
            Add(ref h, r.Looping);
            Text(ref h, sounds.PathOf(r));
        }
    }

    // A text goes in with its length first, so "ab" + "c" and "a" + "bc" differ.
    static void Text(ref ulong h, ReadOnlySpan<char> text)
    {
        Add(ref h, text.Length);
        AddAll(ref h, text);
    }

    // A span of padding-free values: its count, then every byte.
    static void AddAll<T>(ref ulong h, ReadOnlySpan<T> values) where T : unmanaged
    {
        Add(ref h, values.Length);
        foreach (byte b in MemoryMarshal.AsBytes(values))
            h = (h ^ b) * Prime;
    }

    // One value's bytes, low first; only for values with no padding between their fields.
    static void Add<T>(ref ulong h, T value) where T : unmanaged
    {
        foreach (byte b in MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)))
            h = (h ^ b) * Prime;
    }
}
