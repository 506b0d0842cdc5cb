/*
 * Provides a manual test page that acts as the media node for one made-up call, so the meeting
 * controller and join pages can be tried without a real call. Each page instance creates a call id
 * and a short activity id once, builds links to the join and controls pages for that activity id,
 * and shows the direct controller link as a QR code. Buttons publish heartbeat messages through
 * the call-heartbeat publisher with successive call states and the edited meeting URL. The hang-up
 * button publishes a final disconnected message for the same ids.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.ConnectWebSites.Backgroundservices;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Components.Pages.Testing
{
    [Route("/testing/meetingcontroller")]
    [Route("/testing/meeting-controller")]
    [MeetingControllerTesting.InteractiveServerRenderMode]
    public class MeetingControllerTesting : ComponentBase
    {
        [Inject]
        private IStartedMeetingsCachingService _startedMeetingsCachingService { get; set; } = null!;

        [Inject]
        private ICallHeartbeatPublisher _heartbeatPublisher { get; set; } = null!;

        [Inject]
        private ILogger<MeetingControllerTesting> _logger { get; set; } = null!;

        /// <summary>
        /// Created per component instance and reused by every message, so all heartbeats from one
        /// open page refer to the same call. Reloading the page starts a new call.
        /// </summary>
        private readonly string _gatecallId = Guid.NewGuid().ToString();
        /// <summary>
        /// This activity id is the path segment shared by the join link, the controls links and
        /// every heartbeat. It is what ties the opened pages to the published messages.
        /// </summary>
        private readonly string _gatewaycallActivityId = RandomStringGenerator.GenerateOnlySipUriCharacters(4);
        /// <summary>
        /// Read once per instance. If it returns null, the links fall back to localhost.
        /// </summary>
        private readonly string _publicIp = NetworkHelper.GetMyIpAddress();
        /// <summary>
        /// Edited through the input box. Heartbeats read whatever value it holds at click time.
        /// </summary>
        private string _meetingUrl = "https://faked.teams-meeting.com/12345";
        private string? _urlMeetingControllerFromJoinByScanPage;
        private string? _qrJoinByScanImage;
        private string? _urlJoinPage;
        private string? _urlMeetingControllerDirectFromMeeting;
        private string? _qrDirectImage;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "div");
            builder.AddMarkupContent(2, "<h1>MEETING CONTROLLER TESTER</h1>\n    ");
            builder.AddMarkupContent(3, "<h3>MEETING CONTROLLER DIRECT FROM MEETING QR</h3>");
            // The QR block is left out when CreateQr failed and returned an empty string.
            if (!string.IsNullOrEmpty(_qrDirectImage))
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "qr-code-section");
                builder.OpenElement(6, "img");
                builder.AddAttribute(7, "src", _qrDirectImage);
                builder.AddAttribute(8, "alt", "Meeting QR Code");
                builder.AddAttribute(9, "style", "max-width: 200px; height: auto;");
                builder.CloseElement();
                builder.AddMarkupContent(10, "\n        ");
                builder.OpenElement(11, "p");
                builder.OpenElement(12, "small");
                builder.AddContent(13, _urlMeetingControllerDirectFromMeeting);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(14, "    Will send RabbitMq heartbeat message that the media node send at least every 1 minute for a call.<br>\n    This is needed for the meeting controller to understand that it is an ongoing call and show expected content.<br><br>\n    Meeting url: ");
            builder.OpenComponent<InputText>(15);
            builder.AddComponentParameter(16, "style", "width: 1000px");
            builder.AddComponentParameter(17, "Value", _meetingUrl);
            // Value, ValueChanged and ValueExpression together form the two-way binding, so typing
            // replaces _meetingUrl directly.
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _meetingUrl = value; }));
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => _meetingUrl));
            builder.CloseComponent();
            builder.AddMarkupContent(20, "<br>\n    ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "submit");
            // The initializing state is sent without a URL. The two later states include it.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendHeartbeat("Initializing", false)));
            builder.AddContent(24, "Send RabbitMq initializing heartbeat with no meeting url");
            builder.CloseElement();
            builder.AddMarkupContent(25, " <br>\n    ");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "submit");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendHeartbeat("ConnectingToMeetingService", true)));
            builder.AddContent(29, "Send RabbitMq connecting heartbeat");
            builder.CloseElement();
            builder.AddMarkupContent(30, " <br>\n    ");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "submit");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendHeartbeat("ConnectedToMeetingService", true)));
            builder.AddContent(34, "Send RabbitMq connected heartbeat");
            builder.CloseElement();
            builder.AddMarkupContent(35, " <br>\n    ");
            builder.OpenElement(36, "a");
            builder.AddAttribute(37, "target", "_blank");
            builder.AddAttribute(38, "rel", "noopener noreferrer");
            // Both hrefs are set in OnInitializedAsync, which finishes before the first render
            // because it has no real await.
            builder.AddAttribute(39, "href", _urlJoinPage);
            builder.AddContent(40, "Goto join page");
            builder.CloseElement();
            builder.AddMarkupContent(41, "<br>\n    ");
            builder.OpenElement(42, "a");
            builder.AddAttribute(43, "target", "_blank");
            builder.AddAttribute(44, "rel", "noopener noreferrer");
            builder.AddAttribute(45, "href", _urlMeetingControllerDirectFromMeeting);
            builder.AddContent(46, "Goto meeting controller");
            builder.CloseElement();
            builder.AddMarkupContent(47, "<br>\n    <br>\n    ");
            builder.AddMarkupContent(48, "<h3>HANG UP FLOW</h3>\n    ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "submit");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendEndcallHeartbeat));
            builder.AddContent(52, "Send RabbitMq call-ended-heartbeat");
            builder.CloseElement();
            builder.AddMarkupContent(53, "<br>");
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Example: with the activity id "aB3x", controlsBase becomes
            // "{host}/controls/aB3x/False", because interpolating the bool false yields "False".
            // The two controller links then end in "/False/false" and "/False/true".
            var urlifyedLocalhost = $"http://{_publicIp ?? "localhost"}:5000";

            var controlsBase = $"{urlifyedLocalhost}/controls/{_gatewaycallActivityId}/{false}";
            _urlMeetingControllerFromJoinByScanPage = $"{controlsBase}/false";
            _qrJoinByScanImage = CreateQr(_urlMeetingControllerFromJoinByScanPage);

            _urlMeetingControllerDirectFromMeeting = $"{controlsBase}/true";
            _urlJoinPage = $"{urlifyedLocalhost}/join/{_gatewaycallActivityId}";
            _qrDirectImage = CreateQr(_urlMeetingControllerDirectFromMeeting);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Encodes the URL as a PNG QR image through the helper and wraps it as a base64 data URI,
        /// which an img src can show directly.
        /// </summary>
        private string CreateQr(string url)
        {
            try
            {
                var png = VeldelorQrCodeHelper.CreateQrCodeAdvanced(url);
                var base64 = Convert.ToBase64String(png);
                return $"data:image/png;base64,{base64}";
            }
            catch (Exception e)
            {
                // The error is logged and turned into an empty string, so one failed QR image does
                // not stop initialization.
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}' when generating QR image for '{url}'.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Publishes one heartbeat for the page's call ids with the given state. Every message
        /// carries the same three-step StateHistory whatever state is sent, fresh UTC created and
        /// modified times, and HangupPressed false. With setMeetingUrl false, MeetingURL is sent as
        /// null. Publisher exceptions are logged and not rethrown, so the page stays usable.
        /// </summary>
        private async Task SendHeartbeat(string state, bool setMeetingUrl = true)
        {
            try
            {
                // Logs a warning and returns, without throwing, when no publisher is present.
                if (_heartbeatPublisher == null)
                {
                    _logger.JalviviaWarning("Can not send ongoing heartbeat, heartbeat publisher is null.");
                    return;
                }

                var callmonitorData = new CallMonitorDataClass
                {
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow,
                    GatewayCallId = _gatecallId,
                    GatewayCallActivityID = _gatewaycallActivityId,
                    HangupPressed = false,
                    DisplayName = "display name",
                    HostName = "host name",
                    MeetingType = "Teams",
                    MeetingURL = setMeetingUrl ? _meetingUrl : null,
                    State = state,
                    StateHistory = ["Initializing", "ConnectingToMeetingService", "ConnectedToMeetingService"]
                };

                await _heartbeatPublisher.Send(callmonitorData);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"Failed with '{e.Message}' when trying to send ongoing heartbeat.");
            }
        }

        /// <summary>
        /// Sends the hang-up message with the same call ids and the current meeting URL. It sets
        /// HangupPressed to true and the state to DisconnectedFromMeetingService, and extends the
        /// ongoing history with that final state. Clicking it does not stop the other buttons from
        /// publishing again for the same call.
        /// </summary>
        private async Task SendEndcallHeartbeat()
        {
            try
            {
                if (_heartbeatPublisher == null)
                {
                    _logger.JalviviaWarning("Can not send call-ended heartbeat, heartbeat publisher is null.");
                    return;
                }

                var callmonitorData = new CallMonitorDataClass
                {
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow,
                    GatewayCallId = _gatecallId,
                    GatewayCallActivityID = _gatewaycallActivityId,
                    HangupPressed = true,
                    DisplayName = "display name",
                    HostName = "host name",
                    MeetingType = "Teams",
                    MeetingURL = _meetingUrl,
                    State = "DisconnectedFromMeetingService",
                    StateHistory = ["Initializing", "ConnectingToMeetingService", "ConnectedToMeetingService", "DisconnectedFromMeetingService"]
                };
                await _heartbeatPublisher.Send(callmonitorData);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"Failed with '{e.Message}' when trying to send ongoing heartbeat.");
            }
        }

        /// <summary>
        /// Applies the interactive server render mode to the page, so the button click handlers run
        /// on the server.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
