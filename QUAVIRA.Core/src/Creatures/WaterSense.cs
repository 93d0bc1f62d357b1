namespace QUAVIRA.Core.Creatures;

///<summary>
/// Senses how deep a body is in ground water and open air, and whether the flag moved.
/// </summary>
/// <remarks>
/// The seam asks the water queries which may need the bsp walk.
/// </remarks>
public sealed class WaterSense
{
    private IWaterQueries _queries;

    private const int OpenLeaf = -1;
    private const int InWater = -3;
    private const int InSecondLiquid = -5;
    private const int HoverCopy = 2;
    private const int FeetWet = 16;
    private const int WaistWet = 8;
    private const double GetWet = 0.75;
    private const double BelowFeet = -32;

    public WaterSense(IWaterQueries queries)
    {
        _queries = queries;
    }

    /// <summary>
    /// Senses the water a body is in, and whether the swimming flag thresholds flipped.
    /// </summary>
    /// <remarks>
    /// A creature's clipping state is reset afresh every frame. The returned
    /// pair is the new feet and waist clipping state, and whether it differs
    /// from the previous waist clipping state.
    /// </remarks>
    public (int Clip, bool Recompute) Sense(Physics.Creature m, Physics.WorldObject body)
    {
        int clip = 0;
        // The HoverCopy bit is set or cleared to match Hover. The write keeps only the low byte of
        // the flags.
        int hover = (m.Flags & Physics.MoveFlags.Hover) != 0 ? (byte)m.Flags | HoverCopy : (byte)m.Flags & ~HoverCopy;
        m.Flags = (Physics.MoveFlags)(byte)hover;
        // An OpenLeaf area means the body is outside the bsp, so terrain water is sensed instead.
        int area = _queries.AreaAt(m.Position);
        bool recompute;
        if (area != OpenLeaf)
        {
            // Only the listed state bits survive. InLiquid and the rest are cleared every frame
            // and set again below.
            body.State &= Physics.PhysicsState.OnGround
                | Physics.PhysicsState.Jumping
                | Physics.PhysicsState.JumpWish
                | Physics.PhysicsState.AtWall
                | Physics.PhysicsState.AtCeiling
                | Physics.PhysicsState.NoSideways
                | Physics.PhysicsState.Steep;
            Vec3 sensed = m.Position;
            int contents = _queries.LeafContents(area, sensed);
            if (contents == InWater)
            {
                clip |= FeetWet;
                m.WaterY = (float)_queries.BspWaterY(m.Position);
                Vec3 above = sensed;
                // The waist probe sits at 0.75 of the height, e.g. 60 above the feet for a height
                // of 80.
                above.Y = (float)(sensed.Y + m.Height * GetWet);
                sensed = above;
                clip |= _queries.LeafContents(area, sensed) == InWater ? WaistWet : 0;
            }
            else if (contents == InSecondLiquid)
            {
                clip |= FeetWet;
                m.WaterY = (float)_queries.BspWaterY(m.Position);
                body.State |= Physics.PhysicsState.InLiquid;
                Vec3 above = sensed;
                // For the second liquid, the waist probe uses the collision base Y instead of a
                // height share.
                above.Y = body.CollisionBase.Y;
                sensed = above;
                clip |= _queries.LeafContents(area, sensed) == InSecondLiquid ? WaistWet : 0;
            }
            else if (contents == OpenLeaf)
            {
                Vec3 below = sensed;
                // Open air probes 32 below the feet. Second liquid there wets only the feet and
                // takes its water Y from that lower point.
                below.Y = (float)(sensed.Y + BelowFeet);
                sensed = below;
                if (_queries.LeafContents(area, sensed) == InSecondLiquid)
                {
                    clip |= FeetWet;
                    body.State |= Physics.PhysicsState.InLiquid;
                    m.WaterY = (float)_queries.BspWaterY(sensed);
                }
            }
            // A recompute is needed only when the waist bit differs from the previous flags; a
            // feet change alone does not trigger one.
            recompute = ((clip ^ (byte)m.Flags) & WaistWet) != 0;
            m.Flags = (Physics.MoveFlags)(byte)((byte)m.Flags & ~(FeetWet | WaistWet) | clip);
        }
        else
        {
            Vec3 sensed = m.Position;
            // WaterY is written twice here, so it ends as the waist probe's top.
            clip |= _queries.IsUnderTerrainWater(sensed, out float topY) ? FeetWet : 0;
            m.WaterY = topY;
            Vec3 above = sensed;
            above.Y = (float)(sensed.Y + m.Height * GetWet);
            sensed = above;
            clip |= _queries.IsUnderTerrainWater(sensed, out topY) ? WaistWet : 0;
            m.WaterY = topY;
            recompute = ((clip ^ (byte)m.Flags) & WaistWet) != 0;
            m.Flags = (Physics.MoveFlags)(byte)((byte)m.Flags & ~(FeetWet | WaistWet) | clip);
        }

        return (clip, recompute);
    }
}
