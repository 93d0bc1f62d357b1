using System.Text.Json;
using System.Text.Json.Serialization;

namespace QUAVIRA.Host.Common.Shots;

/// <summary>The spot list behind `wengine shots`: what to shoot, where to start, how to judge.</summary>
internal sealed record ShotSpot
{
  public required string Name { get; init; }           // a file stem and the way to aim at it
  public required string Group { get; init; }          // shots-top / shots-middle / shots-bottom
  public string What { get; init; } = "";              // the one line the HTML page prints
  public required string Draw { get; init; }           // "scene" or "tour"
  public required string Original { get; init; }       // under Resources/original; "" for a new spot
  public required int[] Crop { get; init; }            // x, y, width, height
  public string? Scene { get; init; }                  // draw scene: under Resources/scenes
  public int Frame { get; init; }                      // draw scene: the frame to draw (0-based)
  public int ViewDistance { get; init; } = 12;         // draw scene
  public string? Tour { get; init; }                   // draw tour: the tour JSON
  public string? Stop { get; init; }                   // draw tour: the stop to start from
  public string? Saves { get; init; }                  // draw tour: the steps of the stop to advance
  public string Fixture { get; init; } = "";           // draw tour: an oracle with the start values pinned
  public string Clock { get; init; } = "";             // draw tour: a game clock for the host's timer
  public int Heading { get; init; }                    // the avatar's heading at the spot
  public int[]? Region { get; init; }                  // the pan body in the rectified page: x, y, width, height
  public string RegionWhat { get; init; } = "";        // what the region names (reported, not asserted)
  public int[]? Pointer { get; init; }                 // the menu pointer in the rectified page: x, y, width, height
}

/// <param name="Moved">The median drift, in pixels, after which a spot shows Moved.</param>
/// <param name="Worse">The worsening, in percentage points, after which a spot shows Worse.</param>
internal sealed record ShotTolerance(double Moved = 2.0, double Worse = 1.0);

internal sealed record ShotManifest(
  IReadOnlyList<ShotSpot> Spots,
  ShotTolerance Tolerance)
{
  /// <summary>
  /// Unknown keys are refused, so a misspelt field fails the read instead of silently keeping its
  /// default.
  /// </summary>
  private static readonly JsonSerializerOptions Options = new()
  {
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
  };

  /// <summary>
  /// About is read and dropped, which lets a manifest carry notes despite the unknown-key rule.
  /// </summary>
  private sealed record Shape(string[]? About,
    ShotTolerance? Tolerance,
    List<ShotSpot>? Spots);

  /// <summary>Reads a manifest, and refuses one a shoot would choke on later.</summary>
  public static ShotManifest Parse(string json)
  {
    Shape data;
    try
    {
      data = JsonSerializer.Deserialize<Shape>(json, Options)
      ?? throw new FormatException("the manifest is empty");
    }
    catch (JsonException problem)
    {
      // Missing required fields and unknown keys both arrive here as JsonException and leave as
      // FormatException.
      throw new FormatException("the manifest cannot be read: " + problem.Message, problem);
    }

    var names = new HashSet<string>();
    foreach (var spot in data.Spots ?? [])
    {
      // It returns string only so it fits an expression; it always throws, so the first broken
      // rule ends the parse.
      string Fail(string why) => throw new FormatException("spot " + spot.Name + ": " + why);
      if (!names.Add(spot.Name)) Fail("the name is used twice");
      if (spot.Name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
        Fail("a name has only letters, digits and '-' (it names files)");
      // Crop is checked first because the region and pointer bounds below read its width and
      // height.
      if (spot.Crop is not { Length: 4 } || spot.Crop[0] < 0 || spot.Crop[1] < 0 || spot.Crop[2] <= 0 || spot.Crop[3] <= 0)
        Fail("crop is x, y, width, height");
      // The region is in crop coordinates. With a crop width of 320, x 300 and width 30 reach 330
      // and fail.
      if (spot.Region is { } region
        && (region.Length != 4 || region[0] < 0 || region[1] < 0 || region[2] <= 0 || region[3] <= 0
          || region[0] + region[2] > spot.Crop[2] || region[1] + region[3] > spot.Crop[3]))
        Fail("region is x, y, width, height inside the crop");
      if (spot.Pointer is { } pointer
        && (pointer.Length != 4 || pointer[0] < 0 || pointer[1] < 0 || pointer[2] <= 0 || pointer[3] <= 0
          || pointer[0] + pointer[2] > spot.Crop[2] || pointer[1] + pointer[3] > spot.Crop[3]))
        Fail("pointer is x, y, width, height inside the crop");
      switch (spot.Draw)
      {
        case "scene": if (spot.Scene is null) Fail("a scene spot names its scene file"); break;
        case "tour": if (spot.Tour is null || spot.Stop is null || spot.Saves is null)
            Fail("a tour spot names its tour, stop and saves"); break;
        default: Fail("draw is scene or tour, not '" + spot.Draw + "'"); break;
      }
    }

    // A missing spot list gives an empty manifest. A missing tolerance gives Moved 2.0 and Worse
    // 1.0.
    return new(data.Spots ?? [], data.Tolerance ?? new());
  }

  /// <summary>The spots of one group, or the named spots; empty asks for all of them.</summary>
  public IReadOnlyList<ShotSpot> Select(IReadOnlyCollection<string> only)
  {
    // This runs before the empty test. Each entry may match a spot name or a group, and one
    // unmatched entry fails the whole selection.
    var unknown = only.Where(n => Spots.All(s => s.Name != n && s.Group != n)).ToList();
    if (unknown.Count > 0) throw new ArgumentException("no spot or group named " + string.Join(", ", unknown));
    if (only.Count == 0) return Spots;
    return Spots.Where(s => only.Contains(s.Name) || only.Contains(s.Group)).ToList();
  }
}
