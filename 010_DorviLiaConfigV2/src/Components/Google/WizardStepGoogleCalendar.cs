/*
 * Wizard step for Google Calendar that, on initialization, copies the first existing connection
 * into the step's working CalendarConnectionConfig and marks it as selected and configured.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.BaseComponents;
using System.Linq;

namespace DorviLia.ConfigV2.Components.Google
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class WizardStepGoogleCalendar : CalendarWizardStep<GoogleCalendarWithUserAccount>
    {
        [Parameter, EditorRequired] public FullConfig Config { get; set; } = default!;

        protected override void OnInitialized()
        {
            // With no connections or no working config, the step keeps its defaults and the flags
            // stay unset.
            if (CalendarConnections?.Any() != true || CalendarConnectionConfig == null)
            {
                return;
            }

            // Fields are copied one by one, so CalendarConnectionConfig remains the same instance
            // held by the base step.
            var connection = CalendarConnections.First();
            CalendarConnectionConfig.Id = connection.Id;
            CalendarConnectionConfig.Name = connection.Name;
            CalendarConnectionConfig.ClientId = connection.ClientId;
            CalendarConnectionConfig.ClientSecret = connection.ClientSecret;
            CalendarConnectionConfig.RefreshToken = connection.RefreshToken;
            CalendarConnectionConfig.Email = connection.Email;
            CalendarConnectionConfig.Connected = connection.Connected;
            _hasSelectedExistingConnection = true;
            _hasConfiguredConnection = true;
        }
    }
}
