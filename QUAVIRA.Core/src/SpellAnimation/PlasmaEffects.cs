namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// A 32x32-baseline streaming-smoke or blood-explosion bitmap off <c>WWPLASMA.CPP</c>: the
/// live half of <c>CPlasma</c> that survives the DirectDraw-only build (EFFECTS.CPP:3708:
/// when uDDUsed is 0 the bitmap and palette are never created; only the fire/skull/
/// hellfire/electrical variants need them). <c>destroyed</c> is the <see cref="InUse"/>
/// flag inverted (WWPLASMA.CPP:6316-6326).
/// </summary>
public sealed class PlasmaBitmap
{
    public const int Count = 32;

    public bool InUse;
    public float Rise;
    public int TimeLeftMs;                                                // timer->repeatTime
    public PlasmaKind Kind;
    /// <summary>
    /// Pixels is sized for 32×32 plus one trailing byte. Changing Width or Height also needs a
    /// matching buffer.
    /// </summary>
    public int Width = 32;
    public int Height = 32;
    /// <summary>
    /// The number of pixels lit by each add pass.
    /// </summary>
    public int Spread = 10;                                               // WWPLASMA.CPP:78,463
    public byte[] Pixels = new byte[1024 + 1];                            // one wrap char over
}

/// <summary>
/// The two bitmap-backed spells the combat-sim scope keeps (WWPLASMA.CPP:6546-6731): the
/// streaming-smoke and blood-explosion CPlasma bitmaps. An effect's animator calls
/// <see cref="Animate"/> once per tick; the filter advances the bitmap, the drawing-side
/// HPlasma face is not ported (view leg).
/// </summary>
public sealed class PlasmaEffects
{
    // The rise model (EFFECTS.CPP:2905-2912): effect.y += rise/width * share * scale,
    // ticked only when the filter signals changed.
    private const double RiseShare = 0.35;
    /// <summary>
    /// Rise step example: a rise of 4 with width 32 gives 4 / 32 × 0.35 × 7 = 0.30625 per changed
    /// step.
    /// </summary>
    private const double RiseScale = 7.0;

    private readonly EffectTable effects;
    private readonly IEffectPoolSeams seams;

    public PlasmaEffects(EffectTable effects, IEffectPoolSeams seams)
    {
        this.effects = effects;
        this.seams = seams;
    }

    public int Create(PlasmaKind kind, float rise, int spread, int timeMs)
    {
        // Takes the first slot with InUse false. Animate treats a negative Extra as having no
        // bitmap and ends the effect.
        var index = Array.FindIndex(effects.Plasmas, p => !p.InUse); // :6556-6570, first unused
        if (index < 0)
        {
            return -1;                                                    // :6570 out of memory
        }

        var bitmap = effects.Plasmas[index];
        bitmap.InUse = true;
        bitmap.Kind = kind;
        bitmap.Rise = rise;
        bitmap.Spread = spread;
        bitmap.TimeLeftMs = timeMs;
        // Clears everything but the trailing byte.
        Array.Clear(bitmap.Pixels, 0, bitmap.Pixels.Length - 1);         // WWPLASMA.CPP:537-538
        // Kinds other than Smoke and Blood start blank.
        switch (kind)
        {
            case PlasmaKind.Smoke:
                PlasmaPixels.AddSmoke(bitmap, seams.CrtRandom);
                break;
            case PlasmaKind.Blood:
                PlasmaPixels.AddBlood(bitmap, seams.CrtRandom);
                break;
        }

        return index;
    }

    // EFFECTS.CPP:2886-2927 — the only caller of the public filter/destroy API on this platform.
    public void Animate(Effect e)
    {
        if (e.Extra < 0)
        {
            e.State = 2;
            return;
        }

        var bitmap = effects.Plasmas[e.Extra];

        for (var i = 0; i < effects.FrameCount; i++)
        {
            // Blood is relit on every step. Smoke is seeded only once, in Create.
            if (bitmap.Kind == PlasmaKind.Blood)
            {
                PlasmaPixels.AddBlood(bitmap, seams.CrtRandom);           // :2906-2908 — each tick
            }

            var changed = PlasmaPixels.Filter(bitmap.Pixels, bitmap.Width, bitmap.Height);
            // The bottom row is cleared after each filter pass, so new light enters only through
            // the add passes.
            Array.Clear(bitmap.Pixels, (bitmap.Height - 1) * bitmap.Width, bitmap.Width); // FilterBitmap:6505/6521/6533
            if (changed)
            {
                // :2919-2922 — the effect only rises while the filter signalled changed.
                e.Position = new Vec3(
                    e.Position.X,
                    (float)((double)bitmap.Rise / bitmap.Width * RiseShare * RiseScale + e.Position.Y),
                    e.Position.Z);
            }
        }

        // The timer drops once per call, not per step. It ends only below zero, so reaching
        // exactly 0 gives one more call. The slot is freed for Create.
        bitmap.TimeLeftMs -= effects.FrameMs;
        if (bitmap.TimeLeftMs < 0)
        {
            e.State = 2;
            bitmap.InUse = false;                                         // destroy
        }
    }
}

/// <summary>
/// The pixel half of <c>CPlasma</c> (WWPLASMA.CPP:5107-5114, 6432-6538): the plasma add
/// variants and the filter loop that advances a bitmap one step. Portable, no animator
/// seams: the random stream is injected as a delegate so each add pass can be pinned
/// against recorded values. The drawing half (HPlasma::SetPixel/Draw) and the palette
/// differ per build and are not simulation state.
/// </summary>
public static class PlasmaPixels
{
    private const byte Lit = 255;

    // AddSmokeMachine (:5085-5092): lights pixels over the lower quarter of the bitmap.
    public static void AddSmoke(PlasmaBitmap bitmap, Func<int> rand)
    {
        // With height 32 the band is 8, covering rows 24–31.
        Light(bitmap, rand, bitmap.Height / 4);
    }

    // AddBloodMachine (:5102-5115): lights pixels over the lower half of the bitmap.
    public static void AddBlood(PlasmaBitmap bitmap, Func<int> rand)
    {
        // With height 32 the band is 16, covering rows 16–31.
        Light(bitmap, rand, bitmap.Height / 2);
    }

    private static void Light(PlasmaBitmap bitmap, Func<int> rand, int band)
    {
        var width = bitmap.Width;
        // x falls in 0–15 and is offset by width / 4, so lit columns are 8–23 for width 32. rand
        // must return non-negative values, or the index goes negative.
        var rightHalf = width / 2;                                        // size.x/2
        var pixelRow = bitmap.Height - band;
        var pixelColumn = width / 4;

        // GetNewPixelMachine (WWPLASMA.CPP:5072-5080) + AddBloodMachine (:5102-5115): x first,
        // then y — `Spread` pixels, each set to fully lit.
        for (var i = 0; i < bitmap.Spread; i++)                           // :5108-5114
        {
            // x is drawn before y. Swapping them changes which pixels light for a given random
            // sequence.
            var x = rand() % rightHalf;
            var y = rand() % band;
            bitmap.Pixels[(y + pixelRow) * width + x + pixelColumn] = Lit;    // :5111
        }
    }

    // FilterBitmapSM (WWPLASMA.CPP:6432-6538): a neighbour-sum blur (/8). When the top row
    // holds a lit pixel, the rows move seven rows down, the top eight rows are cleared and it
    // returns true so the caller raises the effect (EFFECTS.CPP:2917); otherwise false.
    public static bool Filter(byte[] a, int w, int h)
    {
        // Each pass writes row i − 1 in place from rows i − 1 to i + 1, so the image blurs and
        // moves up a row. A pixel reads its already-written left neighbour, so loop order is part
        // of the result.
        for (var i = 1; i < h - 1; i++)                                   // :6498-6505
        {
            var c0 = (i - 1) * w;
            var c1 = i * w;
            var c2 = (i + 1) * w;

            // The first column sums five cells over 8, so edges darken faster. Eight cells at 255
            // sum to 2040, and shifting right by 3 keeps 255 in a byte.
            a[c0] = (byte)((a[c1 + 1] + a[c0] + a[c0 + 1] + a[c2] + a[c2 + 1]) >> 3);

            for (var j = 1; j < w - 1; j++)                               // :6501-6504
            {
                a[c0 + j] = (byte)((a[c1 + j - 1] + a[c1 + j + 1] + a[c1 + j]
                    + a[c0 + j - 1] + a[c0 + j + 1]
                    + a[c2 + j - 1] + a[c2 + j] + a[c2 + j + 1]) >> 3);
            }

            // c1 − 1 is the last column of row i − 1.
            a[c1 - 1] = (byte)((a[c1 - 1] + a[c1 + w - 1] + a[c1] + a[c2 + w - 1] + a[c2 + w]) >> 3);
        }

        var bottom = (h - 1) * w;
        var nextBottom = bottom - w;
        a[nextBottom] = (byte)((a[bottom + 1] + a[nextBottom] + a[nextBottom + 1]) >> 3);
        for (var i = 0; i < w - 1; i++)
        {
            a[nextBottom + i] = (byte)((a[bottom + i - 1] + a[nextBottom + i + 1] + a[nextBottom + i]
                + a[nextBottom + i - 1] + a[bottom + i + 1]) >> 3);
        }

        a[bottom - 1] = (byte)((a[h * w - 2] + a[bottom - 1] + a[bottom - 2]) >> 3);

        // Nothing lit in the top row means no shift and no rise.
        if (!a.AsSpan(0, w).ContainsAnyExcept((byte)0))                   // :6510
        {
            return false;
        }

        // Copies run from the bottom up so each source row is read before it is overwritten. For
        // example, with h = 32, rows 0–24 move to 7–31.
        for (var i = h - 8; i >= 0; i--)                                  // :6527-6532
        {
            Array.Copy(a, i * w, a, (i + 7) * w, w);
        }

        // Row 7, now a copy of row 0, is cleared along with rows 0–6.
        Array.Clear(a, 0, 8 * w);                                         // :6534-6535
        return true;
    }
}
