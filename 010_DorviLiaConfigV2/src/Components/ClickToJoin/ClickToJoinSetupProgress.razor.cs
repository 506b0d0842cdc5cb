/*
 * Tracks click-to-join setup progress through three fixed steps: calendar authentication, Webex
 * authentication and adding devices. OnInitialized creates the steps and resolves the Graph
 * connection matching the configured calendar connection id. After the first render,
 * UpdateConfigurationSteps checks each step against the Config parameter and the cascaded primary
 * calendar, testing Graph credentials when Microsoft 365 is primary. The component then
 * re-renders, and the completed and total step counts give the progress percentage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.Navigation;

namespace DorviLia.ConfigV2.Components.ClickToJoin
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class ClickToJoinSetupProgress
    {
        [Parameter]
        [EditorRequired]
        public FullConfig Config { get; set; } = null!;

        [CascadingParameter]
        private PrimaryCalendarOption _primaryCalendar { get; set; }

        [Inject]
        private IGraphConnectionTestHelper GraphConnectionTestHelper { get; set; } = null!;

        [Inject]
        private NavigationManager NavManager { get; set; } = null!;

        private int CompletedCount => _configurationSteps.Count(s => s.IsComplete);

        private int TotalCount => _configurationSteps.Count;

        /// <summary>
        /// The double cast avoids integer division, and the int cast truncates: 2 of 3 steps gives
        /// 66.
        /// </summary>
        private int ProgressPercent => (int)((double)CompletedCount / TotalCount * 100);

        /// <summary>
        /// Stays true until UpdateConfigurationSteps finishes, meaning step results are not yet
        /// known.
        /// </summary>
        private bool _indetermined = true;

        /// <summary>
        /// These permission lists are only appended to, never cleared, and are filled on the first
        /// render only.
        /// </summary>
        private List<string> _missingPermissions = new();

        private List<string> _missingOptionalPermissions = new();

        private List<string> _grantedPermissions = new();

        private readonly List<ConfigurationStep> _configurationSteps = new List<ConfigurationStep>();

        private GraphConnection? _clickToJoinGraphConnection;

        protected override void OnInitialized()
        {
            // Step names double as lookup keys in UpdateConfigurationSteps; if a name there
            // doesn't match, FirstOrDefault returns null and that step is skipped.
            _configurationSteps.Add(new ConfigurationStep { Name = "Calendar Authentication", IsComplete = false });
            _configurationSteps.Add(new ConfigurationStep { Name = "Webex Authentication", IsComplete = false });
            _configurationSteps.Add(new ConfigurationStep { Name = "Add Devices", IsComplete = false });

            // Null when no Graph connection has the calendar connection id.
            _clickToJoinGraphConnection = Config.GraphConnections.FirstOrDefault(x => x.Id == Config.OneButtonToPushConfig.CalendarConnectionId);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only once, after the first render, because it awaits a credential test.
            // StateHasChanged is needed because changes made here don't trigger a re-render on
            // their own.
            if (firstRender)
            {
                await UpdateConfigurationSteps();
                StateHasChanged();
            }
        }

        private async Task UpdateConfigurationSteps()
        {
            // Resolved again so the result follows the current Config values.
            _clickToJoinGraphConnection = Config.GraphConnections.FirstOrDefault(x => x.Id == Config.OneButtonToPushConfig.CalendarConnectionId);

            var calendarStep = _configurationSteps.FirstOrDefault(s => s.Name == "Calendar Authentication");
            if (calendarStep != null)
            {
                calendarStep.IsTested = true;
                calendarStep.IsComplete = IsCalendarConnectionConfigured();
            }

            // Graph permissions are tested only when Microsoft 365 is primary and the connection
            // reports Connected.
            if (_primaryCalendar == PrimaryCalendarOption.Microsoft365 && _clickToJoinGraphConnection?.Connected == true)
            {
                var connectionTestResult = await GraphConnectionTestHelper.TestGraphCredentials(_clickToJoinGraphConnection);
                _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinPermissions, connectionTestResult.GrantedPermissions));
                _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, connectionTestResult.GrantedPermissions));
                // Required gaps are checked against the accumulated granted list, which also holds
                // optional permissions. Optional gaps use the raw test result.
                _missingPermissions.AddRange(GraphPermissionMapping.GetMissingRequiredPermissions(GraphPermissionMapping.ClickToJoinPermissions, _grantedPermissions));
                _missingOptionalPermissions.AddRange(GraphPermissionMapping.GetMissingOptionalPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, connectionTestResult.GrantedPermissions));
            }

            var webexStep = _configurationSteps.FirstOrDefault(s => s.Name == "Webex Authentication");
            if (webexStep != null)
            {
                webexStep.IsTested = true;
                // Complete if Configured returns true for either argument value.
                webexStep.IsComplete = Config.WebexIntegration.Configured(true) || Config.WebexIntegration.Configured(false);
            }

            var addDevicesStep = _configurationSteps.FirstOrDefault(s => s.Name == "Add Devices");
            if (addDevicesStep != null)
            {
                addDevicesStep.IsTested = true;
                addDevicesStep.Count = Config.VideoSystems.Count(x => x.Enabled);

                // With zero enabled devices, IsComplete keeps its initial false.
                if (addDevicesStep.Count > 0)
                {
                    addDevicesStep.IsComplete = true;
                }
            }

            _indetermined = false;
        }

        private bool IsCalendarConnectionConfigured()
        {
            // Google and EWS need a connected entry with the matching id. Any other option,
            // including Microsoft 365, falls back to the resolved Graph connection.
            return _primaryCalendar switch
            {
                PrimaryCalendarOption.GoogleCalendar => Config.GoogleConnections.Any(x => x.Id == Config.OneButtonToPushConfig.CalendarConnectionId && x.Connected == true),
                PrimaryCalendarOption.MicrosoftExchangeEws => Config.EwsConnections.Any(x => x.Id == Config.OneButtonToPushConfig.CalendarConnectionId && x.Connected == true),
                _ => _clickToJoinGraphConnection?.Connected == true,
            };
        }
    }
}
