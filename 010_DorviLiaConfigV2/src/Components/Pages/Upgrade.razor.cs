/*
 * Shows the releases newer than the running or requested version, each with a link to its release
 * notes, plus an OK button back to the home page. When the upgrade service reports no support,
 * only a fixed message and the button are rendered, and no releases are loaded.
 * OnParametersSetAsync picks the version to compare against, loads the list and records any
 * failure in _error. BuildRenderTree then shows loading, error, empty or list content, checked in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

using DorviLia.ConfigV2.Services;
using DorviLia.DalroTra.Models;

using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages
{
  [Authorize]
  [Route("upgrade")]
  public class Upgrade : ComponentBase
  {
    /// <summary>
    /// Starts from the build version so there is a value to show before OnParametersSetAsync runs,
    /// and when upgrades are not supported.
    /// </summary>
    private string _currentVersion = ProgramVersion.Version.GetVersion();
    private List<VersionInfo> _releases = new();
    /// <summary>
    /// Starts true so a render that happens before the release request completes shows the loading
    /// text rather than an empty list.
    /// </summary>
    private bool _loading = true;
    private string _error;

    /// <summary>
    /// Optional version from the curr query string; it is used only if it parses as a
    /// System.Version.
    /// </summary>
    [SupplyParameterFromQuery(Name = "curr")]
    private string CurrentVersion { get; set; }

    [Inject]
    private NavigationManager NavManager { get; set; }

    [Inject]
    private ILogger<Upgrade> Logger { get; set; }

    [Inject]
    private SoftwareUpgradeService SoftwareUpgradeService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "upgrade-page");

      if (!SoftwareUpgradeService.IsSupported)
      {
        builder.AddMarkupContent(2, "<p>Software upgrades are managed for SUITE Cloud.</p>");
      }
      else
      {
        builder.AddMarkupContent(3, "<h2>Improvements after your version</h2>");
        builder.OpenElement(4, "p");
        builder.AddContent(5, "Current version: ");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, _currentVersion);
        builder.CloseElement();
        builder.CloseElement();

        if (_loading)
        {
          builder.AddMarkupContent(8, "<p role=\"status\">Loading available releases…</p>");
        }
        else if (!string.IsNullOrWhiteSpace(_error))
        {
          builder.OpenElement(9, "p");
          builder.AddAttribute(10, "role", "alert");
          builder.AddContent(11, _error);
          builder.CloseElement();
        }
        else if (_releases.Count == 0)
        {
          builder.AddMarkupContent(12, "<p>No newer releases are available.</p>");
        }
        else
        {
          foreach (var release in _releases)
          {
            builder.OpenElement(13, "section");
            builder.AddAttribute(14, "class", "upgrade-page__release");
            builder.AddAttribute(15, "aria-label", "Version " + release.Version);
            builder.OpenElement(16, "h3");
            builder.AddContent(17, "v" + release.Version);
            builder.CloseElement();

            // A link is rendered only when the path is a usable address; otherwise a plain note
            // takes its place.
            var releaseNotesUrl = GetReleaseNotesUrl(release);
            if (releaseNotesUrl != null)
            {
              builder.OpenElement(18, "a");
              builder.AddAttribute(19, "href", releaseNotesUrl);
              builder.AddAttribute(20, "target", "_blank");
              // noopener and noreferrer keep the new tab from reaching this page through
              // window.opener.
              builder.AddAttribute(21, "rel", "noopener noreferrer");
              builder.AddContent(22, "View release notes");
              builder.CloseElement();
            }
            else
            {
              builder.AddMarkupContent(23, "<p>Release notes are not available for this version.</p>");
            }

            builder.CloseElement();
          }
        }
      }

      builder.OpenComponent<TelerikButton>(24);
      builder.AddAttribute(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavManager.NavigateTo("home")));
      builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, "OK")));
      builder.CloseComponent();

      builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
      if (!SoftwareUpgradeService.IsSupported)
      {
        return;
      }

      // For example, ?curr=2.4.1 compares against 2.4.1, while a missing value or text such as
      // v2.4 fails to parse and the build version is used.
      _currentVersion = Version.TryParse(CurrentVersion, out _) ?
        CurrentVersion : ProgramVersion.Version.GetVersion();

      // Reset on each parameter set, so a repeated load, for example after the query changes,
      // shows the loading state without an earlier error.
      _loading = true;
      _error = null;
      try
      {
        _releases = await SoftwareUpgradeService.GetNewReleasesAsync(_currentVersion);
      }
      catch (Exception ex)
      {
        // Only the log gets the exception; the page shows a fixed message without its details.
        Logger.LogError(ex, "Failed to load software release notes");
        _error = "Could not load available releases. Please try again later.";
      }
      finally
      {
        _loading = false;
      }
    }

    private static string GetReleaseNotesUrl(VersionInfo release)
    {
      // Returns only absolute https addresses; a relative path or an http or other scheme gives
      // null.
      return Uri.TryCreate(release.ReleaseNotesPath, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps ?
          uri.ToString() : null;
    }
  }
}
