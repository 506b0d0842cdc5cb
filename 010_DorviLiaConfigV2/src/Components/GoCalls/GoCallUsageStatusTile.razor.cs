/*
 * Shows a tile with when Connect GO calls were last used. On initialization, it reads the latest
 * call time from the CDR repository and classifies it against the current UTC time from the
 * injected TimeProvider. There are three results: never used, used in the last 14 days, or older,
 * with a day count. Display text and CSS class come from the resulting record. A load failure is
 * logged and shown as never used, and the loading flag is cleared in every case.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Components.GoCalls
{
  [Authorize(Policy = "ConfigAccess")]
  public partial class GoCallUsageStatusTile : ComponentBase
  {
    private GoCallUsageStatus? _status;

    [Inject]
    private ILogger<GoCallUsageStatusTile> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager NavManager { get; set; } = null!;

    [Inject]
    private TimeProvider TimeProvider { get; set; } = null!;

    [Inject]
    private ReportsCdrRepository ReportsCdrRepository { get; set; } = null!;

    /// <summary>
    /// Starts true and becomes false only in the finally block, after the status is set.
    /// </summary>
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
      try
      {
        _status = await GetStatus();
      }
      catch (Exception e)
      {
        Logger.JalviviaError(e, $"Failed to load Connect GO usage status. {e.Message}");
        // Any exception falls back to NeverUsed, so the tile shows "N/A - Never used" instead of
        // an error.
        _status = new GoCallUsageStatus(GoCallUsageState.NeverUsed);
      }
      finally
      {
        _loading = false;
      }
    }

    private async Task<GoCallUsageStatus> GetStatus()
    {
      var latestUsageAt = await ReportsCdrRepository.GetLatestConnectGoCallAt();
      return FromLatestUsage(latestUsageAt, TimeProvider.GetUtcNow());
    }

    /// <summary>
    /// This method is static, and the current time is passed in, so the result depends only on its
    /// two arguments.
    /// </summary>
    private static GoCallUsageStatus FromLatestUsage(DateTimeOffset? latestUsageAt, DateTimeOffset now)
    {
      if (latestUsageAt is null)
      {
        return new GoCallUsageStatus(GoCallUsageState.NeverUsed);
      }

      var usageAt = latestUsageAt.Value.ToUniversalTime();
      var nowUtc = now.ToUniversalTime();
      // The cutoff is 14 days before now, and a call exactly at the cutoff still counts as recent.
      var recentCutoff = nowUtc.AddDays(-14);

      if (usageAt >= recentCutoff)
      {
        return new GoCallUsageStatus(GoCallUsageState.UsedRecently, usageAt);
      }

      // The day count is the elapsed days rounded up, with a minimum of 15. For example, a call
      // 20.3 days ago gives ceiling 21, so it shows "OK - Used 21 days ago".
      var daysAgo = Math.Max(15, (int)Math.Ceiling((nowUtc - usageAt).TotalDays));
      return new GoCallUsageStatus(GoCallUsageState.UsedOlderThanTwoWeeks, usageAt, daysAgo);
    }

    /// <summary>
    /// LastUsedAt is set for both used states, and DaysAgo only for the older state.
    /// </summary>
    private record GoCallUsageStatus(GoCallUsageState State, DateTimeOffset? LastUsedAt = null, int? DaysAgo = null)
    {
      /// <summary>
      /// Any unknown state falls back to the never-used text, and CssClass below does the same.
      /// </summary>
      public string DisplayText => State switch
      {
        GoCallUsageState.UsedRecently => "OK - Used the last 2 weeks",
        GoCallUsageState.UsedOlderThanTwoWeeks => $"OK - Used {DaysAgo} days ago",
        GoCallUsageState.NeverUsed => "N/A - Never used",
        _ => "N/A - Never used"
      };

      public string CssClass => State switch
      {
        GoCallUsageState.UsedRecently => "go-call-usage-status--recent success-tile",
        GoCallUsageState.UsedOlderThanTwoWeeks => "go-call-usage-status--old",
        GoCallUsageState.NeverUsed => "go-call-usage-status--never",
        _ => "go-call-usage-status--never"
      };
    }

    private enum GoCallUsageState
    {
      UsedRecently,
      UsedOlderThanTwoWeeks,
      NeverUsed
    }
  }
}
