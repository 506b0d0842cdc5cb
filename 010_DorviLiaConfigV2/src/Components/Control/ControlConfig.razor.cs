#nullable enable
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Control
{
  /// <summary>
  /// V2 Component for the CONTROL Service Configuration section
  /// </summary>
  [Authorize(Policy = "ConfigAccess")]
  public class ControlConfig : ComponentBase
  {
    /// <summary>
    /// Logger
    /// </summary>
    [Inject]
    private ILogger<ControlConfig> _logger { get; set; } = null!;

    /// <summary>
    /// Repo service from V2. 
    /// This is not the OLD config repo service!
    /// Rather it is the VERY NEW easy to use interactive Config Repo API
    /// </summary>
    [Inject]
    private IConfigV2RepoService _config { get; set; } = null!;

    /// <summary>
    /// Boolean to tell us if the control service is toggled or not.
    /// </summary>
    private bool _toggled;

    /// <summary>
    /// True while the form is locked from further changes. This will be locked during save and
    /// then unlocked when it's complete.
    /// </summary>
    /// <remarks>
    /// - controlling if the toggle for CONTROL is enabled or not
    /// </remarks>
    private bool _locked = false;

    /// <summary>
    /// True while the CONTROL configuration is being loaded from the server.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// True once the server's CONTROL configuration has been loaded. The toggle
    /// saves against the loaded freshness and must not act before it is set.
    /// </summary>
    private bool _loaded = false;

    /// <summary>
    /// The server's CONTROL configuration data freshness, kept current so each
    /// save is issued against the last saved value.
    /// </summary>
    private DateTime _dataFreshness;

    /// <summary>
    /// Holds an error message if the configuration could not be loaded.
    /// </summary>
    private string? _loadError = null;

    /// <summary>
    /// Message box instance used to show messages to the user.
    /// </summary>
    private VeldelorMessageBox? _messageBox;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "section");
      builder.AddAttribute(1, "class", "scan-card");
      builder.AddMarkupContent(2, "<div class=\"scan-card__header\"><h3>Enable Control</h3></div>");
      builder.AddMarkupContent(3, "<p class=\"scan-card__text\">Enable or Disable CONTROL</p>");

      builder.OpenElement(4, "div");
      builder.AddAttribute(5, "class", "scan-card__body");
      builder.OpenComponent<TelerikSwitch<bool>>(6);
      builder.AddComponentParameter(7, "Id", "enable-control");
      builder.AddComponentParameter(8, "Value", _toggled);
      builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnToggleButtonChanged));
      // The switch stays disabled until a load succeeds and while a save runs. This stops a save
      // from going out against an unset freshness or overlapping another save.
      builder.AddComponentParameter(10, "Enabled", !_locked && _loaded);
      builder.CloseComponent();
      builder.AddMarkupContent(12, "<label for=\"enable-control\">Toggle Control</label>");
      builder.CloseElement();

      if (_loading)
      {
        builder.AddMarkupContent(13, "<p role=\"status\">Loading CONTROL configuration...</p>");
      }

      if (_loadError != null)
      {
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "role", "alert");
        builder.AddContent(16, _loadError);
        builder.CloseElement();

        builder.OpenComponent<TelerikButton>(18);
        // Retry reruns LoadAsync, which resets the flags itself. Blazor re-renders once the
        // callback completes.
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(retryBuilder => retryBuilder.AddContent(21, "Retry")));
        builder.CloseComponent();
      }

      builder.OpenComponent<VeldelorMessageBox>(22);
      // The reference is set only when rendering runs, which is why every call on _messageBox uses
      // ?.
      builder.AddComponentReferenceCapture(23, value => _messageBox = (VeldelorMessageBox)value);
      builder.CloseComponent();

      builder.CloseElement();
    }

    protected override Task OnInitializedAsync()
    {
      return LoadAsync();
    }

    /// <summary>
    /// Loads the CONTROL configuration from the server.
    /// </summary>
    private async Task LoadAsync()
    {
      // These are reset before fetching so a retry shows the loading text, disables the switch and
      // clears the previous error.
      _loading = true;
      _loaded = false;
      _loadError = null;

      try
      {
        var c = await _config.GetSavedConfig();

        _toggled = c.ControlService.Enabled;
        _dataFreshness = c.DataFreshness;
        // Set last, so the switch is enabled only when both the value and the freshness came from
        // this load.
        _loaded = true;
      }
      catch (Exception ex)
      {
        _loadError = "Failed to load the CONTROL configuration. Please try again.";
        _logger.LogError(ex, "Failed to load CONTROL configuration");
      }
      finally
      {
        _loading = false;
      }
    }

    /// <summary>
    /// Fires when the "Enable Control" toggle is changed.
    /// </summary>
    /// <param name="enabled">Boolean flag set to the new value after we toggled the button.</param>
    private async Task OnToggleButtonChanged(bool enabled)
    {
      // Ignores changes while locked or not yet loaded. It also ignores a repeat of the current
      // value, which would otherwise send a save that changes nothing.
      if (_locked || !_loaded || enabled == _toggled)
      {
        return;
      }

      //stash the current value so it can be put back if the save fails.
      bool previous = _toggled;

      // The switch shows the new value while saving. Both catch blocks put the stashed value back.
      _toggled = enabled;

      //lock the form to prevent the button from being toggled again while we are saving
      _locked = true;

      _messageBox?.ShowLoading("Saving CONTROL configuration...");

      try
      {
        var cfg = new ControlServiceConfig
        {
          Enabled = enabled
        };

        var savedFreshness = await _config.SaveAndDeploy(cfg, _dataFreshness);

        // The next toggle saves against the freshness this save returned, so consecutive toggles
        // each build on the latest saved version.
        _dataFreshness = savedFreshness;

        _messageBox?.ShowSuccess(enabled ? "CONTROL enabled." : "CONTROL disabled.");
      }
      catch (OutdatedException)
      {
        // The freshness is not reloaded here, so every later save would still use the old value;
        // the message asks for a page refresh instead.
        _toggled = previous;

        _messageBox?.ShowError(
          "Could not save because the configuration is outdated. Please refresh the page and try again.",
          isFooter: true
        );
      }
      catch (Exception ex)
      {
        _toggled = previous;

        _messageBox?.ShowError(
          "Failed to save the CONTROL configuration. Please try again.",
          isFooter: true
        );

        _logger.LogError(ex, "Failed to save CONTROL configuration");
      }
      finally
      {
        //unlock the form so the user can toggle the button again if needed
        _locked = false;
      }
    }
  }
}
