using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>The thirteen-beam path handler (sub_401720).</summary>
public sealed class Obelisks
{
    private EventWorld w;
    private EventDeedState state;
    private LevelObjects objects;
    private IObeliskSeams seams;
    private ObeliskPlaces places;

    public const int BeamCount = 13;
    public const int ObeliskCount = 10;
    private const int Spoke = 10;
    private const int ShrineBsp = 1;
    private const int ObeliskData = 73;    // a ground obelisk's object data
    private const int ObeliskOccupied = 4;
    private const int AltarOccupied = 3;
    private const int ObeliskLitState = 2613;
    private const int AltarLitState = 2611;
    private const int AltarDoneState = 2660;  // the middle deed, done on a clear altar
    private const int AltarBeam = 11;
    private const float HeightTwice = 2f;
    private const int AliveBelow = 3;

    /// <summary>The thirteen beams' lit flags and effect handles, in pairs.</summary>
    public byte[] LightBeam { get; }

    /// <summary>The thirteen beams, in the map as it stands.</summary>
    public Vec3[] BeamPoints { get; }

    /// <summary>The ten obelisk boxes, in the map as it stands.</summary>
    public PlaceBox[] ObeliskBounds { get; }

    /// <summary>The middle altar box, and the box around it.</summary>
    public PlaceBox AltarBound { get; set; }
    public PlaceBox AltarProx { get; set; }

    public Obelisks(EventWorld w, EventDeedState state, LevelObjects objects, IObeliskSeams seams, ObeliskPlaces places)
    {
        this.w = w;
        this.state = state;
        this.objects = objects;
        this.seams = seams;
        this.places = places;
        // Two bytes per beam: the lit flag at 2*i and the effect handle plus one at 2*i+1, so the
        // thirteen beams fill indices 0 to 25.
        LightBeam = new byte[25 + 1];
        BeamPoints = new Vec3[BeamCount];
        ObeliskBounds = new PlaceBox[ObeliskCount];
    }

    /// <summary>ObeliskInit (sub_401720).</summary>
    public void Init()
    {
        Array.Clear(LightBeam);
        // LightBeam is cleared on every map, but the places are only set on this one.
        if (w.States.Spoke != Spoke) return;

        // Every place is moved by the shrine's BSP origin; nothing is set while that BSP is not loaded.
        if (seams.BspCount <= ShrineBsp || !seams.BspLoaded(ShrineBsp)) { seams.ShrineNotLoaded(); return; }
        var o = seams.ShrineOrigin();
        // Beams must hold at least thirteen points and Obelisks at least ten boxes.
        for (int i = 0; i < BeamCount; i++) BeamPoints[i] = Moved(places.Beams[i], o);
        for (int i = 0; i < ObeliskCount; i++) ObeliskBounds[i] = Moved(places.Obelisks[i], o);
        AltarBound = Moved(places.Altar, o);
        AltarProx = Moved(places.Proximity, o);
    }

    private static Vec3 Moved(Vec3 v, Vec3 origin) => new(v.X + origin.X, v.Y + origin.Y, v.Z + origin.Z);
    private static PlaceBox Moved(PlaceBox b, Vec3 origin) => new(Moved(b.Low, origin), Moved(b.High, origin));

    /// <summary>ObeliskThink (sub_401810).</summary>
    public void Handle()
    {
        var a = w.States.All;
        a[ObeliskLitState] = state.Occupied[160 + ObeliskOccupied] != 0 ? (byte)1 : (byte)0;
        a[AltarLitState] = state.Occupied[160 + AltarOccupied] != 0 ? (byte)1 : (byte)0;
        // Only the lit flags are cleared; effect handles stay, so effects are ended only by the
        // loop below when their flag stays off.
        DarkenFrom(0);
        LightBeam[0] = 1; // the first beam is always lit

        // a table held: the second beam, and one more per obelisk in reach
        if (a[ObeliskLitState] != 0)
        {
            LightBeam[2] = 1;
            // The loop stops at the first obelisk out of reach, so later ones count only if every
            // one before them is filled. With obelisks 0 and 1 filled and 2 empty, flags 2, 4 and
            // 6 are lit. With all ten filled, flag 22 is lit, which is beam 11, the altar beam.
            int i = 0, k = 0;
            for (; i < ObeliskCount && ObeliskInBounds(i); i++)
            {
                k += 2;
                LightBeam[2 + k] = 1;
            }
        }

        for (int i = 0; i < BeamCount; i++)
        {
            (byte pair, byte fx) = (LightBeam[2 * i], LightBeam[2 * i + 1]);
            if (pair == 0)
            {
                if (fx != 0) { seams.EndBeam(fx - 1); LightBeam[2 * i + 1] = 0; }
                DarkenFrom(i + 1); // ...darkening what stood behind this one
            }
            else if (fx == 0)
            {
                // Beam i runs from point i to point i+1. The handle plus one must fit in a byte.
                LightBeam[2 * i + 1] = (byte)(seams.StartBeam(BeamPoints[i], BeamPoints[i + 1]) + 1);
                // Later beams wait for later calls, so a chain of n lit beams takes n calls to
                // show.
                return; // one effect begun per cycle
            }
            else
            {
                // Clearing the later flags makes this same loop end their running effects as it
                // reaches them.
                if (seams.BeamTarget(fx - 1) >= 0)
                    DarkenFrom(i + 1);
                // The deed is set only while beam 11 is lit and its effect is already running.
                if (i == AltarBeam && a[AltarLitState] != 0 && AltarClear())
                    a[AltarDoneState] = 1;
            }
        }
    }

    /// <summary>
    /// Clears only lit flags, from beam n onward. An n of 13 or more does nothing.
    /// </summary>
    private void DarkenFrom(int n)
    {
        if (n < BeamCount)
            for (int i = 2 * n; i < BeamCount * 2; i += 2) LightBeam[i] = 0;
    }

    /// <summary>Is a level prop standing inside obelisk n's box?</summary>
    public bool ObeliskInBounds(int n)
    {
        var b = ObeliskBounds[n];
        for (int i = objects.First; i < objects.End; i++)
        {
            if (!w.Objects.TerrainObjects.TryGetValue(i, out var o) || objects.Data[i] != ObeliskData) continue;
            var prop = ObjectRef.Of((int)o.ObjectTag);
            if (!prop.IsProp) continue; // only props are checked against the obelisk boxes
            var p = o.Position;
            // The boxes are half-open: the low corner is inside and the high corner is not.
            if (p.X >= b.Low.X && p.X < b.High.X && p.Y >= b.Low.Y && p.Y < b.High.Y && p.Z >= b.Low.Z && p.Z < b.High.Z)
                return true;
        }
        return false;
    }

    /// <summary>
    /// sub_401B90: is the altar clear? No live creature may reach into the altar box, by its model radius
    /// and twice its model lift, and a living party member must stand inside the box around the altar.
    /// </summary>
    public bool AltarClear()
    {
        var a = AltarBound;
        for (int i = 0; i < w.Creatures.Count; i++)
        {
            var c = w.Creatures[i];
            // A DeathState below 3 counts as alive. Slots not in use are skipped.
            if (c.InUse == 0 || c.DeathState >= AliveBelow) continue;
            var o = w.Objects.CreatureObjects[i];
            float radius = o.ModelRadius, height = (float)(o.ModelLift * HeightTwice);
            var p = c.Position;
            // On X and Z the box is widened by the radius. On Y the creature only reaches upward
            // by twice its lift. A lift of 16 gives 32, so a creature at Y 10 touches a box whose
            // Low.Y is 40.
            if (p.X + radius >= a.Low.X && p.X - radius < a.High.X && p.Y + height >= a.Low.Y && p.Y < a.High.Y && p.Z + radius >= a.Low.Z && p.Z - radius < a.High.Z)
                return false; // a creature inside
        }
        // Party members are creatures too, so the one found here must stand in the surrounding box
        // yet outside the altar box itself.
        foreach (int s in w.Party)
        {
            var c = w.Creatures[s];
            var p = c.Position;
            var b = AltarProx;
            if (c.InUse != 0 && c.DeathState < AliveBelow
                && p.X >= b.Low.X && p.X < b.High.X && p.Y >= b.Low.Y && p.Y < b.High.Y && p.Z >= b.Low.Z && p.Z < b.High.Z)
                return true; // a party member stands there
        }
        return false;
    }
}
