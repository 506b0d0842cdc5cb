/*
 * Base Blazor component that joins a call to a chosen meeting and then follows the call's
 * progress. JoinMeeting publishes a splash screen, the join details and the meeting info. It then
 * either goes straight to the controls page or starts a two-second polling timer. Each timer tick,
 * parameter set and reconnect reads the cached call state and goes to the controls or end page, or
 * keeps waiting. _meetingToJoin, _isWaitingForJoinResult and the timer are shared by these paths.
 * Dispose unhooks the reconnect handler and disposes the timer.
 */
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.BlazorComponentLibrary.Services;
using DorviLia.ConnectWebSites.Backgroundservices;
using DorviLia.ConnectWebSites.Publishers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Models;

public abstract class CommonJoinComponentBase : ComponentBase, IDisposable
{
    /// <summary>
    /// Polls the call cache while a join result is pending; SetTimer replaces it and
    /// StopWaitingForJoinResult nulls it.
    /// </summary>
    private ITimer? _endIfNoHeartbeatTimer;

    protected SynergyMeetingInfoMatched? _meetingToJoin;
    protected bool _isWaitingForJoinResult = false;

    [Inject]
    protected ILogger<CommonJoinComponentBase> _logger { get; set; } = null!;

    [Inject]
    protected NavigationManager _navigationManager { get; set; } = null!;

    [Inject]
    protected ISplashScreenPublisher _splashScreenPublisher { get; set; } = null!;

    [Inject]
    protected ICallJoinDetailsPublisher _callJoinPublisher { get; set; } = null!;

    [Inject]
    protected ICallMeetingDetailPublisher _callMeetingDetailPublisher { get; set; } = null!;

    [Inject]
    protected IStartedMeetingsCachingService _startedMeetingsCachingService { get; set; } = null!;

    [Inject]
    protected ConnectionStateService _connectionStateService { get; set; } = null!;

    [Inject]
    protected TimeProvider _timeProvider { get; set; } = null!;

    [Parameter]
    public List<SynergyMeetingInfoMatched> SupportedMeetings { get; set; } = [];

    [Parameter]
    public string CallId { get; set; } = "";

    [Parameter]
    public string TenantId { get; set; } = "";

    /// <summary>
    /// An override returning true lets the component keep waiting when the cached call has a
    /// meeting URL even though SupportedMeetings is empty.
    /// </summary>
    protected virtual bool CanRestoreJoinWithoutSupportedMeeting => false;

    public async Task JoinMeeting(SynergyMeetingInfoMatched? meeting)
    {
        if (meeting != null)
        {
            // Both fields are set before the awaited publish, so a refresh that runs meanwhile
            // with state WaitingForRemoteAction treats this meeting as pending.
            _isWaitingForJoinResult = true;
            _meetingToJoin = meeting;
            await SendCallJoinDetails(meeting);

            // Meeting types Connect does not support skip polling and go directly to the controls
            // page. SendCallJoinDetails has still run for them, but it publishes only when
            // MeetingTypeConnect is set.
            if (!ConnectMeetingTypeIdentifier.IsSupportedByConnect(meeting.MeetingTypeSuite))
            {
                TryNavigateTo(_logger, $"/controls/{CallId}/{false}/{TenantId}", _navigationManager, false);
            }
            else
            {
                SetTimer();
            }
        }
        else
        {
            _logger.JalviviaWarning("MatchedMeeting was null, this should not be possible?");
        }
    }

    protected async Task SendCallJoinDetails(SynergyMeetingInfoMatched meeting)
    {
        try
        {
            // Nothing is published unless a Connect meeting type was matched. The splash screen,
            // the join details and the RabbitMQ message are then sent in that order.
            if (meeting?.MeetingTypeConnect != null)
            {
                var callJoinDetails = new CallJoinDetails(meeting, CallId);
                if (CallId != null)
                {
                    await _splashScreenPublisher.PublishSplashScreen("join_screen", (string)CallId, TenantId, false);
                }
                await _callJoinPublisher.SendCallJoinDetails(callJoinDetails);

                // send to rabbitmq
                await SendUpdatedMeetingInfoMessage(meeting);
            }
            else
            {
                _logger.JalviviaWarning($"Not able to join call for GatewaycallActivityId '{CallId}' since was unable to match to a CONNECT meeting type. Matched suite meeting type: '{meeting?.MeetingTypeSuite}'");
            }
        }
        catch (Exception e)
        {
            // A failure is logged and swallowed, so the later publishes in the sequence are
            // skipped while JoinMeeting carries on.
            _logger.JalviviaWarning(e, $"Failed with '{e.Message}'.");
        }
    }

    protected async Task SendUpdatedMeetingInfoMessage(SynergyMeetingInfoMatched meeting)
    {
        try
        {
            var callMeetingDetail = new CallMeetingDetail()
            {
                GatewayCallActivityId = CallId,
                MeetingTypeIdentifier = meeting.MeetingTypeConnect,
                MeetingUrl = meeting?.MeetingUrl,
                MeetingId = meeting?.MeetingId,
                MeetingPassword = meeting?.MeetingPassword,
                VideoConferenceUri = meeting?.VideoConferenceUri,
                VideoConferenceId = meeting?.VideoConferenceId,
                VideoConferencePassword = meeting?.VideoConferencePassword
            };
            await _callMeetingDetailPublisher.Send(callMeetingDetail);
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to send RabbitMq updated-meeting-info msg for meeting with GatewaycallActivityId='{CallId}'.");
        }
    }

    /// <summary>
    /// Logs instead of throwing when navigation fails. A TaskCanceledException is ignored without
    /// logging.
    /// </summary>
    protected static void TryNavigateTo(ILogger logger, string uri, NavigationManager navigationManager, bool forceLoad = false)
    {
        if (navigationManager == null)
        {
            logger.JalviviaError("Navigation Manager was null when trying to navigate to '" + uri + "'.");
            return;
        }
        try
        {
            navigationManager.NavigateTo(uri, forceLoad);
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.JalviviaError(e, $"Failed with '{e}' when trying to navigate to '{uri}'.");
        }
    }

    protected void SetTimer()
    {
        // The old timer is disposed first so that only one timer polls; calling SetTimer twice
        // would otherwise leave the first one firing.
        _endIfNoHeartbeatTimer?.Dispose();
        // The first tick comes after 2 seconds and then every 2 seconds. The callback runs off the
        // UI thread, hence the InvokeAsync hop in OnTimedEvent.
        _endIfNoHeartbeatTimer = _timeProvider.CreateTimer((s) => OnTimedEvent(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    protected void OnTimedEvent()
    {
        try
        {
            // InvokeAsync runs the refresh on the component's dispatcher, so navigation and field
            // changes don't happen on the timer thread.
            InvokeAsync(RefreshWithInfoFromCallSession);
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Failed with '{e.Message}' when trying to handle timer event to check for meeting info in cache for call with GatewaycallActivityId='{CallId}'.");
        }
    }

    protected void StopWaitingForJoinResult()
    {
        // call started, but later responded to we should stop timer and no longer send call join details message
        _isWaitingForJoinResult = false;

        // if we have connect we should stop timer
        _endIfNoHeartbeatTimer?.Dispose();
        _endIfNoHeartbeatTimer = null;
    }

    /// <summary>
    /// Maps the cached call state to an action. No entry goes to the end page with unknown=true,
    /// Started goes to controls, Ended goes to the end page, and WaitingForRemoteAction resumes
    /// waiting. Any other state leaves everything unchanged.
    /// </summary>
    protected void RefreshWithInfoFromCallSession()
    {
        // With an empty CallId there is nothing to look up, so no navigation happens and no timer
        // starts.
        if (string.IsNullOrEmpty(CallId))
        {
            return;
        }

        StartedMeetingInfo? info = _startedMeetingsCachingService.GetCurrentInfo(CallId);
        if (info == null)
        {
            StopWaitingForJoinResult();
            // no info in cache, meaning no call exists or cache service does not work
            TryNavigateTo(_logger, $"/end/{CallId}/{TenantId}?unknown=true", _navigationManager, false);
        }
        else if (info.CallState == CallState.Started)
        {
            StopWaitingForJoinResult();
            TryNavigateTo(_logger, $"/controls/{CallId}/{false}/{TenantId}", _navigationManager, false);
        }
        else if (info.CallState == CallState.Ended)
        {
            StopWaitingForJoinResult();
            TryNavigateTo(_logger, $"/end/{CallId}/{TenantId}", _navigationManager, false);
        }
        else if (info.CallState == CallState.WaitingForRemoteAction)
        {
            // A meeting chosen in this component instance keeps waiting. The timer is created only
            // if it is missing, so a poll already running is not reset.
            if (_meetingToJoin != null)
            {
                // user likely refreshed page, so we set it to true again
                _isWaitingForJoinResult = true;

                // ensure that we have timer
                if (_endIfNoHeartbeatTimer == null)
                {
                    SetTimer();
                }
            }
            else if (SupportedMeetings.Any())
            {
                // Recovers the target by matching the cached meeting URL against the supported
                // list. If no URL matches, _meetingToJoin stays null, waiting becomes false and no
                // timer starts.
                _meetingToJoin = SupportedMeetings.FirstOrDefault(x => x.MeetingUrl == info.MeetingUrl);
                _isWaitingForJoinResult = _meetingToJoin != null;
                if (_isWaitingForJoinResult)
                {
                    SetTimer();
                }
            }
            else if (CanRestoreJoinWithoutSupportedMeeting && !string.IsNullOrWhiteSpace(info.MeetingUrl))
            {
                _isWaitingForJoinResult = true;
                if (_endIfNoHeartbeatTimer == null)
                {
                    SetTimer();
                }
            }
        }
    }

    /// <summary>
    /// Runs the refresh on every parameter set, so a page loaded with a CallId redirects or resumes
    /// polling at once.
    /// </summary>
    protected override void OnParametersSet()
    {
        RefreshWithInfoFromCallSession();

        // Register reconnected event
        _connectionStateService.OnConnected -= OnReconnected;
        // Unsubscribing first keeps exactly one handler attached, even though OnParametersSet runs
        // many times.
        _connectionStateService.OnConnected += OnReconnected;
    }

    public void Dispose()
    {
        _connectionStateService.OnConnected -= OnReconnected;
        _endIfNoHeartbeatTimer?.Dispose();
    }

    protected void OnReconnected()
    {
        // Trigger UI refresh after reconnect
        InvokeAsync(RefreshWithInfoFromCallSession);
        // A re-render is asked for explicitly because a refresh that only changes fields would not
        // redraw the page by itself.
        InvokeAsync(StateHasChanged);
    }
}
