using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;
using System.Linq;

namespace DorviLia.ConfigV2.Components.ConfigurationSetup
{
  /// <summary>
  /// V2 Component to display all the options 
  /// </summary>
  [Authorize(Policy = "ConfigAccess")]
  public class ConfigurationSetup : ComponentBase
  {
    /// <summary>
    /// The logger
    /// </summary>
    [Inject]
    private ILogger<ConfigurationSetup> _logger { get; set; } = null!;

    /// <summary>
    /// The V2 config repository service, used to see which calendar connections exist
    /// </summary>
    [Inject]
    private IConfigV2RepoService _config { get; set; } = null!;

    [Inject]
    private IConfigSetupRepository _configSetupRepo { get; set; } = null!;

    /// <summary>
    /// Tells us what we need to ask the user
    /// </summary>
    private readonly List<string> _setupOptions = new List<string>() { "PrimaryCalendar" };

    /// <summary>
    /// The options we have to try to get values from the user for this section
    /// </summary>
    private readonly List<string> _notSetup = new List<string>();

    [Parameter]
    public EventCallback<PrimaryCalendarOption> PrimaryCalendarChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // Once every option is set or auto-selected, no window renders.
      if (!_notSetup.Any())
      {
        return;
      }

      builder.OpenComponent<TelerikWindow>(0);
      builder.AddComponentParameter(1, "Modal", true);
      builder.AddComponentParameter(2, "Visible", true);
      builder.AddComponentParameter(3, "Width", "50%");
      builder.AddAttribute(4, "WindowTitle", (RenderFragment)(titleBuilder => titleBuilder.AddContent(5, "Configuration setup")));
      builder.AddAttribute(6, "WindowActions", (RenderFragment)(actionsBuilder =>
      {
        actionsBuilder.OpenComponent<WindowAction>(7);
        actionsBuilder.AddComponentParameter(8, "Name", "Close");
        actionsBuilder.CloseComponent();
      }));
      builder.AddAttribute(9, "WindowContent", (RenderFragment)(contentBuilder =>
      {
        contentBuilder.OpenComponent<PrimaryCalendar>(10);
        contentBuilder.AddComponentParameter(11, "OnConfirm", EventCallback.Factory.Create<string>(this, OnPrimaryCalendarSelected));
        contentBuilder.CloseComponent();
      }));
      builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
      try
      {
        // This runs on every parameter set, so the list is rebuilt from the repository each time
        // rather than added to.
        _notSetup.Clear();

        foreach (var setupOption in _setupOptions)
        {
          var setupResult = await _configSetupRepo.IsConfigOptionSet(setupOption);

          if (!setupResult)
          {
            var isPrimaryCalendar = setupOption == "PrimaryCalendar";

            if (isPrimaryCalendar)
            {
              // Only PrimaryCalendar has an automatic choice. When a calendar connection exists,
              // the choice is saved and the user is not asked.
              var autoSelected = await TryAutoSelectPrimaryCalendar();

              if (autoSelected)
              {
                continue;
              }
            }

            _notSetup.Add(setupOption);
          }
        }
      }
      catch (Exception ex)
      {
        // The options gathered before the failure stay in the list. Any options after it are not
        // checked, so the window may show fewer options or none.
        _logger.JalviviaError("Failed to load setupOptions, " + ex.Message);
      }

      await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Try to automatically select the primary calendar from the calendar connections already configured,
    /// checking Microsoft 365, then Google Calendar, then Exchange EWS
    /// </summary>
    private async Task<bool> TryAutoSelectPrimaryCalendar()
    {
      // The order of checks sets priority. With both Microsoft 365 and Google connections present,
      // Microsoft365 is saved.
      var config = await _config.GetSavedConfig();

      if (config.GraphConnections.Any())
      {
        // The stored strings ("Microsoft365", "Gcal", "Ews") differ from the enum member names
        // passed to the callback, so each pair must be kept in step.
        await _configSetupRepo.SaveConfigSetup("PrimaryCalendar", "Microsoft365");
        await PrimaryCalendarChanged.InvokeAsync(PrimaryCalendarOption.Microsoft365);

        return true;
      }

      if (config.GoogleConnections.Any())
      {
        await _configSetupRepo.SaveConfigSetup("PrimaryCalendar", "Gcal");
        await PrimaryCalendarChanged.InvokeAsync(PrimaryCalendarOption.GoogleCalendar);

        return true;
      }

      if (config.EwsConnections.Any())
      {
        await _configSetupRepo.SaveConfigSetup("PrimaryCalendar", "Ews");
        await PrimaryCalendarChanged.InvokeAsync(PrimaryCalendarOption.MicrosoftExchangeEws);

        return true;
      }

      return false;
    }

    /// <summary>
    /// Fires when the user selects a new primary calendar type
    /// </summary>
    /// <param name="value">The calendar type</param>
    private async Task OnPrimaryCalendarSelected(string value)
    {
      try
      {
        await _configSetupRepo.SaveConfigSetup("PrimaryCalendar", value);

        // The option is removed only after the save succeeds. A failed save leaves it in the list,
        // so the window stays open.
        _notSetup.Remove("PrimaryCalendar");

        // Parse runs after the save and the removal. If it throws, the value is already stored and
        // the window is gone, and only the log records the failure.
        await PrimaryCalendarChanged.InvokeAsync(PrimaryCalendarOptions.Parse(value));
      }
      catch (Exception ex)
      {
        _logger.JalviviaError("Failed to save configuration setup option to the database, " + ex.Message);

        return;
      }
    }
  }
}
