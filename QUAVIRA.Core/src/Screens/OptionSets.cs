using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Core.Screens
{
    /// <summary>
    /// A private copy of the settings a session edits, so Cancel can throw it away, together
    /// with the defaults for each sound, graphics and game level.
    /// </summary>
    public sealed class OptionSets
    {
        /// <summary>
        /// Arrays and each key list are new, so edits to the copy never reach the source; the key
        /// strings are shared but can't change.
        /// </summary>
        public OptionSets Copy() => new()
        {
            Sound = Sound.ToArray(),
            Graphics = Graphics.ToArray(),
            Game = Game.ToArray(),
            MouseAxes = MouseAxes.ToArray(),
            Keys = Keys.Select(k => new List<string>(k)).ToArray(),
        };
        /// <summary>
        /// The table row is clamped to 0..2, but the driver tweaks test the level as passed.
        /// </summary>
        public void SetGraphicsDefaults(int level, int driver)
        {
            // Level 2 on driver 0 gives { 2, 1, 0, 1, 1, 1, 3, 2, 0, 100 }: mip detail drops from
            // 2 to 1.
            var values = GraphicsDefaults[ClassicOptionsBook.Within(level, 0, 2)].ToArray();
            values[2] = driver;
            // On the software driver the high level lowers its mip detail and the medium
            // level raises its texture detail
            if (driver == BackwardsDriver && level == 2)
                values[MipDetail] = MipBackwards;
            if (driver == BackwardsDriver && level == 1)
                values[TextureDetail] = TextureBackwards;
            // Writes into the existing Graphics array, so holders of it see the change. It must
            // hold at least 10 entries or CopyTo throws.
            values.CopyTo(Graphics, 0);
        }
        /// <summary>
        /// Same for Game, which must hold at least the 8 entries of a row.
        /// </summary>
        public void SetGameDefaults(int level) => GameDefaults[ClassicOptionsBook.Within(level, 0, 2)].ToArray().CopyTo(Game, 0);
        // Sound
        public const int KeyActions = 35;
        public static IReadOnlyList<int> SoundDefaults { get; } = new[] { 100, 75, 100, 100, 100 };
        // Graphics
        public const int Level = 0, View = 1, Driver = 2, MipMaps = 3, Lighting = 4,
            MipDetail = 5, PolygonDetail = 6, TextureDetail = 7, Gamma = 8, Distance = 9;
        const int BackwardsDriver = 0;          // "~integer", `PC_DEVICE_INTEGER`
        const int MipBackwards = 1, TextureBackwards = 2;
        /// <summary>
        /// One row per level, 0 low to 2 high. Columns follow Level through Distance, so the last
        /// column is the distance 25, 50 or 100.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<int>> GraphicsDefaults { get; } =
            new[]          // 25, 50, 100: low, medium, high
            {
                new[] { 0, 0, 0, 1, 0, 0, 1, 0, 0,  25 },
                new[] { 1, 1, 0, 1, 0, 1, 2, 1, 0,  50 },
                new[] { 2, 1, 0, 1, 1, 2, 3, 2, 0, 100 },
            };
        // Game
        public const int Preset = 0, Spawn = 1, Difficulty = 2, SafeMode = 3, MoveArrows = 4,
            HelpCursors = 5, GameSpeed = 7;
        /// <summary>
        /// One row per level, 0 to 2, 8 entries each.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<int>> GameDefaults { get; } = new[]
        {
            new[] { 0, 0, 0, 0, 1, 1, 150, 0 },
            new[] { 1, 1, 1, 2, 0, 1, 150, 0 },
            new[] { 2, 2, 2, 2, 0, 1, 150, 0 },
        };
        // Keyboard
        public int[] Sound { get; init; } = SoundDefaults.ToArray();
        /// <summary>
        /// A fresh set starts from the medium rows, row 1.
        /// </summary>
        public int[] Graphics { get; init; } = GraphicsDefaults[1].ToArray();
        public int[] Game { get; init; } = GameDefaults[1].ToArray();
        public int[] MouseAxes { get; init; } = new int[2];
        /// <summary>
        /// One empty binding list for each of the 35 actions.
        /// </summary>
        public List<string>[] Keys { get; init; } = Enumerable.Range(0, KeyActions).Select(_ => new List<string>()).ToArray();
    }
}
