namespace QUAVIRA.Launcher;

// A rectangle in canvas pixels: its top-left corner and its size. Right and Bottom are one past the last
// column and row.
internal readonly record struct Rect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    // The same rectangle with every side moved in by the given amount.
    public Rect Inset(int by) => new(X + by, Y + by, Width - 2 * by, Height - 2 * by);

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
