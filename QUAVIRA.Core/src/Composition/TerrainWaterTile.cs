using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition
{
    #region TerrainWaterTile
    /// <summary>
    /// The primary water-surface test: the water grid (0 = no water tile), cell
    /// coordinates x>>10/z>>10 bounds-checked against the grid's width and height, the
    /// cell reference selecting the water table — a reference of 7 or more selects the
    /// shared table, anything else its own; surface = the table's Base.
    /// </summary>
    public static class TerrainWaterTile
    {
        /// <summary>
        /// Cell references 1 to 6 index their own table; 7 and every higher reference share table
        /// 1.
        /// </summary>
        private const int FirstSharedTable = 7;

        private const int SharedTable = 1;

        #region Shared code
        /// <summary>
        /// Tests the water tile under a position.
        /// </summary>
        /// <param name="water">The water grid and its tables.</param>
        /// <param name="at">The position tested.</param>
        /// <param name="surface">The surface altitude, 0 without water.</param>
        /// <returns>True if the tile has water, the surface altitude then returned.</returns>
        public static bool Test(TerrainWater water, Vec3 at, out float surface)
        {
            // Assigned before any early return, so every false result reports a surface of 0.
            surface = 0.0f;

            // Shifting by 10 makes each cell 1024 units wide, e.g. X = 2560 gives column 2.
            // Negative coordinates stay negative after the shift and fail the bounds test below.
            int column = X87.Chop(at.X) >> 10;
            int row = X87.Chop(at.Z) >> 10;
            if (column < 0 || column >= water.Width || row < 0 || row >= water.Height)
                return false;

            // The grid is row-major, so row 3 of a grid 40 wide starts at index 120.
            int cell = water.Water[water.Width * row + column];
            if (cell == 0)
                return false;

            // Reference 5 reads Tables[5], while 7 or 12 both read Tables[1].
            WaveTable table = water.Tables[cell < FirstSharedTable ? cell : SharedTable];
            surface = table.Base;
            return true;
        }
        #endregion
    }
    #endregion
}
