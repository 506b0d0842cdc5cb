/*
 * Turns a matching result into a list of named rows for display and reports which of those rows
 * came back blank. The rows are rebuilt each time parameters are set. DidNotFindEverything and
 * GetPropertiesNamesNotFound both read that same list. IsWebLink tells whether a value is an
 * absolute http or https URI.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;

namespace DorviLia.ConfigV2.Components.MatchingDiagnostics;

[Authorize(Policy = "ConfigAccess")]
public partial class MatchingResultsDisplay
{
  [Parameter]
  public MatchingresultItem Results { get; set; }

  protected override void OnParametersSet()
  {
    if (Results != null)
    {
      // Rebuilding here keeps the rows in step with the current Results. A null Results gives an
      // empty list, so DidNotFindEverything is false and no names are reported missing.
      PropertyList =
      [
        new PropertyItem { Name = "Meeting Type", Value = Results.Basicmeetingtype.ToString() },
        new PropertyItem { Name = "Meeting URL", Value = Results.MeetingUrl },
        new PropertyItem { Name = "Meeting ID", Value = Results.MeetingId },
        new PropertyItem { Name = "Meeting Password", Value = Results.MeetingPassword },
        new PropertyItem { Name = "Video Conference URI", Value = Results.VideoconferenceUri },
        new PropertyItem { Name = "Video Conference ID", Value = Results.VideoConferenceId },
        new PropertyItem { Name = "Video Conference Password", Value = Results.VideoConferencePassword },
      ];
    }
    else
    {
      PropertyList = [];
    }
  }

  /// <summary>
  /// A value counts as missing when it is null, empty or only whitespace.
  /// </summary>
  private bool DidNotFindEverything => PropertyList.Where(x => string.IsNullOrWhiteSpace(x.Value)).Any();

  private string GetPropertiesNamesNotFound()
  {
    var propertiesNotFound = PropertyList
      .Where(x => string.IsNullOrWhiteSpace(x.Value))
      .Select(x => x.Name)
      .ToList();

    // If only Meeting ID and Meeting Password are blank, this returns "Meeting ID, Meeting
    // Password". It returns an empty string when nothing is missing.
    return string.Join(", ", propertiesNotFound);
  }

  /// <summary>
  /// Relative strings, null and other schemes such as ftp or mailto all give false.
  /// </summary>
  private static bool IsWebLink(string value) =>
    Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

  private List<PropertyItem> PropertyList { get; set; } = new List<PropertyItem>();

  public class PropertyItem
  {
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
  }
}
