using QUAVIRA.Launcher;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// A label's placement: alignment and the font.</summary>
internal sealed record TextStyle(
  string Font = "",
  string Colour = "FFFFFF",
  string Align = "Left",
  int X = 1,
  int Y = -1,
  int Step = 0,
  string Small = "",
  string Cursor = "",
  float HdSize = 0.0f,
  string Fit = "")
{
  /// <summary>The colour, as red, as green and as blue.</summary>
  public (byte Red, byte Green, byte Blue) Rgb
  {
    get
    {
      return Colours.Of(Colour);
    }
  }
}

/// <summary>
/// A rule on what a tile shows, for one click or one state of it.</summary>
internal sealed record ElementRule(
  string Command = "*",
  int? Argument = null,
  string Kind = "",
  string Up = "",
  string Over = "",
  string Down = "",
  string Fill = "",
  string DownFill = "",
  string OverFill = "",
  string Edge = "",
  TextStyle? Text = null,
  bool Hidden = false,
  int X = 0,
  int Y = 0,
  string DownEdge = "")
{
  /// <summary>What the tile shows as an icon.</summary>
  public IconPart? Icon { get; init; }

  /// <summary>Whether the tile shows the text it holds.</summary>
  public bool TextValue { get; init; }

  /// <summary>What the tile shows as text, in order.</summary>
  public List<LabelPart> Labels { get; init; } = new();

  /// <summary>The images the tile shows, in order.</summary>
  public List<ImagePart> Images { get; init; } = new();

  /// <summary>The fills the tile shows, in order.</summary>
  public List<FillPart> Fills { get; init; } = new();

  /// <summary>The tile to leave outlined, or -1.</summary>
  public int Ghost { get; init; } = -1;

  /// <summary>The set of tiles this band is for, or nothing.</summary>
  public int? Set { get; init; }

  /// <summary>Whether the tile is left out of the page around it.</summary>
  public bool Empty { get; init; }

  /// <summary>What must be around the tile for it to show, by edge, or empty for any.</summary>
  public List<string> Needs { get; init; } = new();

  /// <summary>The widest a label may be before it breaks into lines, or 0.</summary>
  public int Wrap { get; init; }

  /// <summary>The most lines a label breaks into.</summary>
  public int WrapRows { get; init; }

  /// <summary>What is written on top of the finished page, or nothing.</summary>
  public TextStyle? OverText { get; init; }

  /// <summary>The rendering of the tile this shows, or nothing to show it as it is.</summary>
  public int? Variant { get; init; }

  /// <summary>
  /// Whether this rule shows for one word. An empty kind shows for any kind.</summary>
  public bool Matches(string command, int argument, string kind, int set = -1, int variant = -1)
  {
    string stated = Command;

    // "*" stands for every command. Any other name must equal the given one ignoring case, so
    // "Open" and "OPEN" match alike.
    if (stated == "*" || stated.Equals(command, StringComparison.OrdinalIgnoreCase))
    {
      int? number = Argument;

      // A rule with no argument fits every argument; a stated one must be equal.
      if (number is null || number.Value == argument)
      {
        string wanted = Kind;

        if (wanted.Length == 0 || wanted.Equals(kind, StringComparison.OrdinalIgnoreCase))
        {
          int? stating = Set;

          // A rule naming a set fits only that set, so a caller leaving set at -1 is met only by
          // rules with no set or with a set of -1.
          if (stating is null || stating.Value == set)
          {
            int? picked = Variant;

            // The variant works the same way: no variant fits any rendering, or else it must equal
            // the one asked for, which defaults to -1.
            return picked is null || picked.Value == variant;
          }
        }
      }
    }

    // Reached when any one test fails, since every stated field must agree.
    return false;
  }
}
