using QUAVIRA.Core;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The billboards the live storms show (SPELL.md 7.6-7.12): the spell's item frames from the
/// item catalogue, drawn where __CLOUD moved them. It is easy to read too much into the names —
/// the fire and cloud storms are flame sprites too, the bouncing bomb still burns behind
/// itself, and the expanding ring is a ring of flame.
/// </summary>
public static class StormSprites
{
    private const int FlameItem = 0;
    private const int BombItem = 3;
    /// <summary>The element trail -negFireballStuff[1]; negFireballStuff[0] is the fireball's own.</summary>
    private const int FireballTrailItem = 88;
    private const int SporeCloudItem = 93;
    private const float MostAlpha = 240;
    private const float RingGrowth = 768;
    private const float TwoThirds = 2f / 3;
    /// <summary>How much the flame alpha rises as the mult grows.</summary>
    private const float FlameAlphaRise = 145;
    /// <summary>The bomb renders 200 units above its position (SPELL.md 7.7).</summary>
    private const float BombLift = 200;
    /// <summary>The flame alpha at a mult of zero.</summary>
    private const float FlameAlphaBase = 100;
    /// <summary>The ring's half-width before it grows.</summary>
    private const float RingBase = 300;
    /// <summary>draw_one_item's +400 half-width: the 800-unit billboards on every element trail.</summary>
    private const float TrailHalf = 400;

    /// <summary>
    /// Storms with InUse 0 and kinds not listed here add no sprites.
    /// </summary>
    public static void AddTo(List<SceneSprite> sprites, EffectTable table, IEffectSeams seams)
    {
        foreach (StormRecord storm in table.Storms)
        {
            if (storm.InUse == 0) continue;
            switch (storm.Kind)
            {
                case EffectTable.FireCloud:
                case EffectTable.FireStorm:
                case EffectTable.FlameBall:
                    // Item frame set: FireStorm 0, FireCloud 1, FlameBall 2.
                    Flames(sprites, storm, seams, storm.Kind == EffectTable.FireStorm ? 0
                        : storm.Kind == EffectTable.FireCloud ? 1 : 2, cloud: false);
                    break;
                case EffectTable.StoneCloud:
                case EffectTable.StoneStorm:
                case EffectTable.SporeCloud:
                    // Cloud kinds take their mult from life rather than speed over life. Items:
                    // StoneStorm 0, StoneCloud 2, SporeCloud 93.
                    Flames(sprites, storm, seams, storm.Kind == EffectTable.StoneStorm ? 0
                        : storm.Kind == EffectTable.StoneCloud ? 2 : SporeCloudItem, cloud: true);
                    break;
                case EffectTable.FireBomb:
                    FireBombSprites(sprites, storm, seams);
                    break;
                case EffectTable.ScourgeRing:
                    RingSprites(sprites, storm, seams);
                    break;
                case EffectTable.Fireball:
                case EffectTable.EnergyBall:
                case EffectTable.Fireburst:
                case EffectTable.FireNova:
                case EffectTable.OrbitBlast:
                    Trail(sprites, storm, seams, TrailItem(storm.Kind));
                    break;
            }
        }
    }

    // FlameRuns (SPELL.md 7.7): every living piece renders at mult = clamp(speed / life),
    // two thirds of its life for clouds and two thirds of its speed once the mult is floored.
    private static void Flames(List<SceneSprite> sprites, StormRecord storm, IEffectSeams seams,
        int item, bool cloud)
    {
        foreach (StormPiece piece in storm.Pieces)
        {
            if ((piece.Flags & StormPiece.Alive) == 0) continue;

            bool floored = (piece.Flags & StormPiece.Fading) != 0;
            // Clamped only caps at 1 and turns NaN into 1. A Life of zero, giving 0/0 or an
            // infinite ratio, renders at mult 1.
            float mult = Clamped(floored ? piece.Speed * TwoThirds
                : cloud ? piece.Life * TwoThirds
                : piece.Speed / piece.Life);
            // Unfloored pieces grow from LeastSpeed at mult 0 to Spread at mult 1; floored ones
            // shrink the other way. With LeastSpeed 100, Spread 500 and mult 0.5, both give 300.
            float halfWidth = floored ? mult * (storm.LeastSpeed - storm.Spread) + storm.Spread
                : mult * (storm.Spread - storm.LeastSpeed) + storm.LeastSpeed;
            // Floored alpha falls from 240 to 0; otherwise it rises from 100 to 245. At mult 0.5
            // that is 120 or (int)172.5 = 172.
            float alpha = floored ? MostAlpha - MostAlpha * mult : FlameAlphaBase + FlameAlphaRise * mult;
            Add(sprites, seams, piece, piece.Position, item, halfWidth, SceneSpriteBlend.IndexWeighted, (int)alpha);
        }
    }

    // FireBomb.Collide (SPELL.md 7.7): piece 0 is the bomb, 200 units over its position,
    // opaque at 400 and 255; the rest burn on the trail.
    private static void FireBombSprites(List<SceneSprite> sprites, StormRecord storm, IEffectSeams seams)
    {
        // Assumes the storm holds at least one piece.
        StormPiece bomb = storm.Pieces[0];
        if ((bomb.Flags & StormPiece.Alive) != 0)
        {
            // The lift applies only to the drawn copy; the piece's own position is not changed.
            Add(sprites, seams, bomb, bomb.Position with { Y = bomb.Position.Y + BombLift },
                BombItem, TrailHalf, SceneSpriteBlend.Opaque, 255);
        }
        // Trail starts at piece 1, so the bomb is not drawn twice.
        Trail(sprites, storm, seams, FlameItem);
    }

    // StormTrail.Collide (SPELL.md 8.10): 400-unit billboards for every piece after the first,
    // at an alpha of the piece's size times 240.
    private static void Trail(List<SceneSprite> sprites, StormRecord storm, IEffectSeams seams, int item)
    {
        // Piece 0 is skipped. Pieces must hold at least PieceCount entries.
        for (int i = 1; i < StormRecord.PieceCount; i++)
        {
            StormPiece piece = storm.Pieces[i];
            if ((piece.Flags & StormPiece.Alive) == 0) continue;
            // A Size of 0.5 gives alpha 120; Add clamps anything past 255.
            Add(sprites, seams, piece, piece.Position, item, TrailHalf, SceneSpriteBlend.IndexWeighted,
                (int)(piece.Size * MostAlpha));
        }
    }

    /// <summary>
    /// Fireball uses 88, EnergyBall and OrbitBlast use 1, Fireburst and FireNova fall to 2.
    /// </summary>
    private static int TrailItem(int kind) => kind switch
    {
        EffectTable.Fireball => FireballTrailItem,             // draw_one_item's element cast
        EffectTable.EnergyBall or EffectTable.OrbitBlast => 1, // draw_one_item's element cast
        _ => 2,                                                // draw_one_item's element cast
    };

    // ScourgeRing.Collide (SPELL.md 7.9): the ring of flame grows by 768 units over its
    // duration while its alpha falls from 240.
    private static void RingSprites(List<SceneSprite> sprites, StormRecord storm, IEffectSeams seams)
    {
        // A Duration of zero gives NaN or infinity, both clamped to 1: full width and alpha 0.
        // With Age 2 of 4, half-width is 684 and alpha 120.
        float fraction = Clamped(storm.Age / storm.Duration);
        float halfWidth = RingBase + RingGrowth * fraction;
        int alpha = (int)(MostAlpha * (1 - fraction));
        foreach (StormPiece piece in storm.Pieces)
        {
            if ((piece.Flags & StormPiece.Alive) == 0) continue;
            Add(sprites, seams, piece, piece.Position, FlameItem, halfWidth,
                SceneSpriteBlend.IndexWeighted, alpha);
        }
    }

    /// <summary>
    /// Caps at 1 and maps NaN to 1; values below zero pass through unchanged.
    /// </summary>
    private static float Clamped(float t) => float.IsNaN(t) || t > 1 ? 1 : t;

    private static void Add(List<SceneSprite> sprites, IEffectSeams seams, StormPiece piece,
        Vec3 at, int item, float half, SceneSpriteBlend blend, int alpha)
    {
        int frames = seams.FrameCount(item);
        // An item with no frames adds nothing, which also keeps the modulo below from dividing by
        // zero.
        if (frames <= 0) return; // nothing to show without frames
        // The double modulo wraps negative frames: -1 with 8 frames gives 7.
        int frame = ((piece.Frame % frames) + frames) % frames; // stated wrap (SPELL.md 7.2)
        // Width and height are the full span, twice the half-width. An alpha of 240 becomes
        // opacity 0.94.
        sprites.Add(new SceneSprite(new SceneVec3(at.X, at.Y, at.Z), item, frame,
            Width: half * 2, Height: half * 2, blend,
            Alpha: Math.Clamp(alpha, 0, 255) / 255f,
            Shape: SceneSpriteShape.Square, To: default, Turn: 0));
    }
}
