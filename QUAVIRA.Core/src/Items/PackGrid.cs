namespace QUAVIRA.Core.Items;

/// <summary>
/// A character's 8x7 pack grid.
/// </summary>
/// <remarks>
/// Cells are indexed <c>[column * Rows + row]</c>, holding the slot number of the item filling the cell, or
/// <see cref="Free"/>. A slot's anchor is column <c>slot % 8</c>, row <c>slot / 8</c>.
/// </remarks>
public sealed class PackGrid
{
    /// <summary>The column count.</summary>
    public const int Columns = 8;

    /// <summary>The row count.</summary>
    public const int Rows = 7;

    /// <summary>The cell count.</summary>
    public const int Cells = Columns * Rows;

    /// <summary>The empty-cell marker.</summary>
    public const short Free = -1;

    /// <summary>The cells, column-major.</summary>
    internal readonly short[] _cells = new short[Cells];

    /// <summary>The slot filling the cell (column 0-7, row 0-6), or <see cref="Free"/>.</summary>
    public short this[int column, int row] => _cells[column * Rows + row];

    /// <summary>The cells column-major.</summary>
    public ReadOnlySpan<short> Raw => _cells;

    /// <summary>Marks every cell empty.</summary>
    public void Clear() => Array.Fill(_cells, Free);

    /// <summary>
    /// Fills the placement's cells with the slot number, skipping cells outside the array.
    /// </summary>
    public void Fill(int slot, int width, int height)
    {
        // The anchor is slot % 8 across and slot / 8 down, but cells are stored column-major with
        // 7 rows; e.g. slot 10 anchors at column 2, row 1, cell 15.
        int column = slot % Columns;
        int anchorRow = slot / Columns;
        for (int row = anchorRow;row < anchorRow + height;row++)
        for (int index = column;index < column + width;index++)
        {
            int cell = index * Rows + row;
            // Only the flat index is tested here; Fits is the check that keeps a placement inside
            // the 8x7 grid.
            if (cell >= 0 && cell < Cells)
            _cells[cell] = (short)slot;
        }
    }

    /// <summary>
    /// Whether the placement's cells are all inside the grid and empty.
    /// </summary>
    public bool Fits(int slot, int width, int height)
    {
        int column = slot % Columns;
        int anchorRow = slot / Columns;
        for (int row = anchorRow;row < anchorRow + height;row++)
        for (int index = column;index < column + width;index++)
        if (index >= Columns || row >= Rows || _cells[index * Rows + row] != Free)
        return false;
        return true;
    }
}

/// <summary>
/// An icon's pixel dimensions.
/// </summary>
public readonly record struct IconSize(byte Width, byte Height);
