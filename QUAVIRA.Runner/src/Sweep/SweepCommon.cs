namespace QUAVIRA.Runner.Sweep;

/// <summary>
/// What every sweep prints: the area, the item, the outcome and a message saying what happened.
/// </summary>
public sealed record SweepRow(string Area, string Item, string Outcome, string Message);

/// <summary>The sweep's log, echoed as it is produced so a long run fails visibly.</summary>
public sealed class SweepLog
{
	private readonly List<SweepRow> _rows = [];
	private readonly Action<string> echo;

	public SweepLog(Action<string> echo) => this.echo = echo;

	/// <summary>Every row, in the order they were written.</summary>
	public IReadOnlyList<SweepRow> Rows => this._rows;

	/// <summary>Record a row and echo it, message clipped so the console stays readable.</summary>
	public void Add(string area, string item, string outcome, string message = "")
	{
		this._rows.Add(new SweepRow(area, item, outcome, message));
		// The row keeps the whole message; only the echoed line is cut to its first 160
		// characters. The padding keeps the columns aligned until a cell runs past its width.
		this.echo($"{area,-9} {item,-34} {outcome,-9} {(message.Length > 160 ? message[..160] : message)}");
	}

	/// <summary>CSV with the columns area, item, outcome, message, every cell quoted.</summary>
	public string ToCsv()
	{
		// Rows end in a bare line feed, the header included.
		var sb = new System.Text.StringBuilder("area,item,outcome,message\n");
		foreach (SweepRow row in this._rows)
		{
			_ = sb.Append(Cell(row.Area)).Append(',')
				.Append(Cell(row.Item)).Append(',')
				.Append(Cell(row.Outcome)).Append(',')
				.Append(Cell(row.Message)).Append('\n');
		}
		return sb.ToString();
	}

	/// <summary>The end-of-run summary: rows per area, then the outcomes inside each.</summary>
	public string Summary() =>
		string.Join("\n",
			from area in this._rows.GroupBy(r => r.Area)
			select $"{area.Key}: {area.Count()} rows; " +
				   string.Join(", ", from g in area.GroupBy(r => r.Outcome)
									 orderby g.Key
									 select $"{g.Key} {g.Count()}"));

	/// <summary>
	/// Quotes are doubled as CSV requires, so a"b becomes "a""b". A carriage return becomes a space
	/// and a line feed becomes " | ", so each row stays on one line.
	/// </summary>
	private static string Cell(string text) => "\"" + text.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " | ") + "\"";
}
