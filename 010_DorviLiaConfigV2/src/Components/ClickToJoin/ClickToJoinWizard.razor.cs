/*
 * Drives a multi-step click-to-join setup wizard: pick a calendar connection (Graph, Google or
 * Exchange EWS), optionally configure Webex and Poly, then confirm. The wizard fills private
 * connection and option objects, and each step change runs through HandleStepChanged, which skips
 * steps whose option is off and validates the step being left. On finish, the chosen calendar
 * connection is merged into Config, Webex devices may be imported into Config.VideoSystems, and
 * the updated Config is passed to OnWizardFinished. _messageBox shows progress and errors
 * throughout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.BlazorComponentLibrary.Icons;
using DorviLia.ConfigV2.Components.BaseComponents;
using DorviLia.ConfigV2.Components.Webex;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Helpers.WebexConnectionProvider;
using DorviLia.ConfigV2.Utils;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.AspNetCore.Authorization;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public partial class ClickToJoinWizard : ComponentBase
{
    [Parameter, EditorRequired]
    public FullConfig Config { get; set; }

    [Parameter]
    public EventCallback<FullConfig> OnWizardFinished { get; set; }

    readonly ILogger<ClickToJoinWizard> _logger;
    readonly IWebexConnectionFactory _webexConnectionFactory;
    /// <summary>
    /// Current wizard step, one of the step index constants below; it starts on the start step.
    /// </summary>
    int _stepIndex = _stepIndexStart;
    VeldelorMessageBox? _messageBox;

    /// <summary>
    /// The wizard edits these connection objects; the chosen one is added to Config only when the
    /// wizard finishes.
    /// </summary>
    readonly GraphConnection _graphConnectionConfig;
    readonly GoogleCalendarWithUserAccount _googleConnectionConfig;
    readonly EwsConnection _ewsConnectionConfig;
    CalendarWizardStep? _calendarWizardStep;
    WebexForm? _webexFormRef;
    readonly ClickToJoinOptions _clickToJoinOptions;

    /// <summary>
    /// Selects which calendar connection is used. Set once from the cascaded value during
    /// initialization, so later cascaded changes do not reach it.
    /// </summary>
    PrimaryCalendarOption _primaryCalendar;
    bool _useGoogleCalendar => _primaryCalendar == PrimaryCalendarOption.GoogleCalendar;
    bool _useEwsCalendar => _primaryCalendar == PrimaryCalendarOption.MicrosoftExchangeEws;
    string _calendarStepLabel => _primaryCalendar switch
    {
        PrimaryCalendarOption.GoogleCalendar => "Google",
        PrimaryCalendarOption.MicrosoftExchangeEws => "Exchange EWS",
        _ => "M365"
    };
    /// <summary>
    /// EWS and Graph both show the M365 icon; only Google gets its own.
    /// </summary>
    ISvgIcon _calendarStepIcon =>
        _useGoogleCalendar ? SkyIcon.Gcal : SkyIcon.M365;

    // Constants for step indices
    const int _stepIndexStart = 0;
    /// <summary>
    /// Steps 2 and 3 are optional and are skipped by HandleStepChanged when their option is off.
    /// </summary>
    const int _stepIndexGraph = 1;
    const int _stepIndexWebex = 2;
    const int _stepIndexPoly = 3;
    const int _stepIndexConfirmation = 4;

    public ClickToJoinWizard(ILogger<ClickToJoinWizard> logger, IWebexConnectionFactory webexConnectionFactory)
    {
        _logger = logger;
        _webexConnectionFactory = webexConnectionFactory;
        _graphConnectionConfig = new();
        _googleConnectionConfig = new();
        _ewsConnectionConfig = new();
        _clickToJoinOptions = new();
    }

    [CascadingParameter]
    PrimaryCalendarOption CascadedPrimaryCalendar { get; set; }

    protected override Task OnInitializedAsync()
    {
        _primaryCalendar = CascadedPrimaryCalendar;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs after every render, so CalendarConnectionId follows the current choice even before the
    /// wizard finishes.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        Config.OneButtonToPushConfig.CalendarConnectionId =
            _useGoogleCalendar ? _googleConnectionConfig.Id :
            _useEwsCalendar ? _ewsConnectionConfig.Id :
            _graphConnectionConfig.Id;
        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// Changes _stepIndex, or leaves it unchanged when validation or Webex activation fails.
    /// </summary>
    async Task HandleStepChanged(int stepTryingToMoveTo)
    {
        _messageBox?.Clear();
        // True when the target index is lower than the current one.
        bool movingForwards = _stepIndex > stepTryingToMoveTo;

        if (movingForwards)
        {
            // For a lower target, a disabled step is skipped by stepping down once more, e.g.
            // moving back to 2 with Webex off lands on 1.
            if (stepTryingToMoveTo == _stepIndexWebex && !_clickToJoinOptions.CiscoWebex)
                _stepIndex = --stepTryingToMoveTo;
            else if (stepTryingToMoveTo == _stepIndexPoly && !_clickToJoinOptions.Poly)
                _stepIndex = --stepTryingToMoveTo;
            else
                _stepIndex = stepTryingToMoveTo;
        }
        else
        {
            // For a higher target, disabled steps are skipped upward in order, so going from 1 to
            // 2 with Webex and Poly both off lands on 4.
            if (stepTryingToMoveTo == _stepIndexWebex && !_clickToJoinOptions.CiscoWebex)
                stepTryingToMoveTo++;
            if (stepTryingToMoveTo == _stepIndexPoly && !_clickToJoinOptions.Poly)
                stepTryingToMoveTo++;
            // Checks the step being left, not the target; leaving any other step needs no check.
            switch (_stepIndex)
            {
                case _stepIndexGraph:
                    if (!await ValidateCalendarStep()) return;
                    break;
                case _stepIndexWebex:
                    // If Webex is already connected, no activation is tried. If it is not
                    // configured either, the wizard still moves on.
                    if (Config.WebexIntegration.Connected == false)
                    {
                        if (Config.WebexIntegration.UsingManifestFile)
                            _webexFormRef?.UpdateLocalWebexClientSecret();

                        if (_webexFormRef?.WebexIntegrationConfig?.Configured(Config.WebexIntegration.UsingManifestFile) == true)
                        {
                            try
                            {
                                await _webexFormRef.Activate(Config.WebexIntegration.UsingManifestFile);
                            }
                            catch (Exception ex)
                            {
                                // Returning here keeps the user on the Webex step.
                                _logger.JalviviaError(ex, $"Failed to activate workspace integration: {ex.Message}");
                                return;
                            }
                        }
                    }
                    break;
            }
            _stepIndex = stepTryingToMoveTo;
        }
    }

    /// <summary>
    /// Any exception is shown and logged, and OnWizardFinished is then not invoked.
    /// </summary>
    async Task HandleWizardFinished()
    {
        try
        {
            if (_useGoogleCalendar)
            {
                // Adds the connection only if no connection with the same Id is already in Config,
                // so finishing twice does not duplicate it.
                if (!Config.GoogleConnections.Where(g => g.Id == _googleConnectionConfig.Id).Any())
                    Config.GoogleConnections.Add(_googleConnectionConfig);
                Config.OneButtonToPushConfig.CalendarConnectionId = _googleConnectionConfig.Id;
            }
            else if (_useEwsCalendar)
            {
                if (!Config.EwsConnections.Where(e => e.Id == _ewsConnectionConfig.Id).Any())
                    Config.EwsConnections.Add(_ewsConnectionConfig);
                Config.OneButtonToPushConfig.CalendarConnectionId = _ewsConnectionConfig.Id;
            }
            else
            {
                if (!Config.GraphConnections.Where(g => g.Id == _graphConnectionConfig.Id).Any())
                    Config.GraphConnections.Add(_graphConnectionConfig);
                Config.OneButtonToPushConfig.CalendarConnectionId = _graphConnectionConfig.Id;
            }

            if (_clickToJoinOptions.CiscoWebex)
            {
                if (Config.WebexIntegration is null)
                {
                    _messageBox?.ShowError("Was unable to save webex configuration for unknown reason (was null).");
                    _logger.JalviviaWarning("LocalWebexIntegrationConfig was null, when OneButtonToPush-wizard was completed ok. Developer should fix code.");
                    // This early return also skips OnWizardFinished.
                    return;
                }
                await LoadAndAddDevices();
            }

            await OnWizardFinished.InvokeAsync(Config);
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError(ex.Message);
            _logger.JalviviaError(ex);
        }
    }

    /// <summary>
    /// Imports Webex devices only when Config has no video systems yet, so existing ones are never
    /// duplicated or replaced.
    /// </summary>
    private async Task LoadAndAddDevices()
    {
        try
        {
            // Returning inside the try skips the Clear at the end, so this information message
            // stays shown.
            if (Config.VideoSystems.Any())
            {
                _messageBox?.ShowInformation("Video systems have been added already, use resync button on Rooms and Devices page to update if needed.");
                _logger.JalviviaInformation("Some video systems have already been added");
                return;
            }
            _messageBox?.ShowLoading("Loading Webex Devices");
            // Uses the stored client id, secret and refresh token; a failed call is caught below
            // and reported as a message instead of being thrown.
            var videoSystemsToAdd = await _webexConnectionFactory.Create().GetWebexDevices(
                Config.WebexIntegration.webexClientId,
                Config.WebexIntegration.webexClientSecret,
                Config.WebexIntegration.refreshToken,
                null,
                Config.WebexIntegration.isFedramp);
            AddVideoSystems(videoSystemsToAdd.Cast<Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemVM>().ToList());
        }
        catch (Exception ex)
        {
            string msg = "Failed to load webex video systems, " + ex.Message;
            _messageBox?.ShowError(msg);
            _logger.JalviviaError(msg);
        }
        // Reached after a load or a caught failure, but not after the early return above.
        _messageBox?.Clear();
    }

    /// <summary>
    /// Each device gets its default values set before the whole list is appended to
    /// Config.VideoSystems.
    /// </summary>
    private void AddVideoSystems(List<Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemVM> videoSystemsToAdd)
    {
        foreach (var vsystem in videoSystemsToAdd)
        {
            vsystem.SetDefaultValues();
        }
        Config.VideoSystems.AddRange(videoSystemsToAdd);
    }

    private void OnActiveButtonPress()
    {
        _messageBox?.Clear();
    }

    /// <summary>
    /// If the calendar step reference is not set yet, this returns false, which blocks leaving the
    /// calendar step.
    /// </summary>
    async Task<bool> ValidateCalendarStep()
    {
        if (_calendarWizardStep is null) return false;
        return await _calendarWizardStep.Validate();
    }
}
