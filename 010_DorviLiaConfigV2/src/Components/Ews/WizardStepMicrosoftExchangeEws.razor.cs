/*
 * Wizard step for an EWS calendar connection. When initialized, it copies the first existing
 * connection into the step's own connection object and marks the step as set up.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models.V2;
using System.Linq;

namespace DorviLia.ConfigV2.Components.Ews
{
  [Authorize(Policy = "ConfigAccess")]
  public partial class WizardStepMicrosoftExchangeEws : BaseComponents.CalendarWizardStep<EwsConnection>
  {
    [Parameter, EditorRequired]
    public FullConfig Config { get; set; } = null!;

    protected override void OnInitialized()
    {
      // When there are no connections, or the step has no connection object, the method returns
      // and leaves every field and flag unchanged.
      if (CalendarConnections is null || !CalendarConnections.Any() || CalendarConnectionConfig is null)
      {
        return;
      }

      // Only the first connection is copied; any others in the list are ignored here.
      var existingConnection = CalendarConnections.First();
      CalendarConnectionConfig.Id = existingConnection.Id;
      CalendarConnectionConfig.Name = existingConnection.Name;
      CalendarConnectionConfig.EwsUrl = existingConnection.EwsUrl;
      CalendarConnectionConfig.EwsUsername = existingConnection.EwsUsername;
      CalendarConnectionConfig.EwsDomain = existingConnection.EwsDomain;
      CalendarConnectionConfig.EwsPassword = existingConnection.EwsPassword;
      CalendarConnectionConfig.Connected = existingConnection.Connected;

      // Both flags are set only after the copy, so they are never set when the step returns early.
      _hasSelectedExistingConnection = true;
      _hasConfiguredConnection = true;
    }
  }
}
