/*
 * Edits and checks one Microsoft Exchange EWS connection as a calendar form. Any field change is
 * passed on to the parent through OnFormFieldChanged. ValidateForm runs in three stages:
 * data-annotation checks, a development-only shortcut, and then a live credential test through the
 * injected helper. The connection is marked Connected only when one of the last two stages
 * succeeds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;
using DorviLia.Config.Library.Models.V2;
using System.ComponentModel.DataAnnotations;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Hosting;

namespace DorviLia.ConfigV2.Components.Ews
{
  [Authorize(Policy = "ConfigAccess")]
  public partial class EwsForm : ComponentBase, BaseComponents.ICalendarForm
  {
    /// <summary>
    /// Every call on the message box goes through ?., so while it is null, validation still runs
    /// but no feedback is shown.
    /// </summary>
    private VeldelorMessageBox? _messageBox = null;

    [Parameter, EditorRequired]
    public EwsConnection EwsConnection { get; set; } = new EwsConnection();

    [Parameter]
    public bool Editable { get; set; } = true;

    [Inject]
    private ILogger<EwsForm> Logger { get; set; } = null!;

    [Inject]
    private IHostEnvironment HostEnvironment { get; set; } = null!;

    [Inject]
    private IEWSConnectionTestHelper EwsConnectionTestHelper { get; set; } = null!;

    [Parameter]
    public EventCallback OnFormFieldChanged { get; set; }

    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
      await OnFormFieldChanged.InvokeAsync();
    }

    /// <summary>
    /// The password is stored on the connection first, so the parent sees the new value when it is
    /// notified.
    /// </summary>
    private void OnPasswordUpdate(string value)
    {
      EwsConnection.EwsPassword = value;
      OnFormFieldChanged.InvokeAsync();
    }

    public async Task<bool> ValidateForm()
    {
      // If the data annotations fail, the form returns false before any network test, and the
      // failed results are shown to the user.
      if (!EwsConnection.ValidateUsingDataAnnotations())
      {
        var results = EwsConnection.ValidationResult();
        _messageBox?.ShowValidationFeedback(results);
        return false;
      }

      // In the Development environment, a URL of "test" in any letter case skips the real test.
      // For example, "TEST" marks the connection as connected and returns true.
      if (HostEnvironment.IsDevelopment() && string.Equals(EwsConnection.EwsUrl, "test", StringComparison.OrdinalIgnoreCase))
      {
        EwsConnection.Connected = true;
        _messageBox?.ShowSuccess("Microsoft Exchange EWS connection tested successfully.");
        return true;
      }

      var connectionTestResult = await EwsConnectionTestHelper.TestEwsCredentials(EwsConnection);

      // On failure, the user sees the simple message, while the log records the full exception and
      // the detailed message. Connected is left unchanged.
      if (!connectionTestResult.ConnectionSuccess)
      {
        _messageBox?.ShowError(connectionTestResult.SimpleErrorMessage, "", true);
        Logger.JalviviaError(connectionTestResult.FullException, connectionTestResult.ErrorMessage);
        return false;
      }

      EwsConnection.Connected = true;
      _messageBox?.ShowSuccess("Microsoft Exchange EWS connection tested successfully.");
      return true;
    }
  }
}
