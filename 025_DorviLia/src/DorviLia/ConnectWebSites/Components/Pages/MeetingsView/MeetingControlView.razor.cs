/*
 * Renders the meeting control panel for a single call and turns each button click into a call
 * action for that call. The component builds its markup by hand in BuildRenderTree, where every
 * clickable element is wired to SendCallAction with a fixed action type and, for some, a value
 * from ActionValues. SendCallAction publishes the action through the injected publisher for
 * CallId, bumps a per-type click counter, and emits a telemetry event carrying that running count.
 * The counter and the telemetry session id both live on the component instance, so they persist
 * across clicks but start over for each new instance. In Preview mode, clicks are only logged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Models;
using System.Collections.Concurrent;

namespace DorviLia.ConnectWebSites.Components.Pages.MeetingsView;

/// <summary>
/// Blazor component with no .razor markup of its own; the parent must supply the required Meeting,
/// CallId and TenantId parameters when it renders it.
/// </summary>
public class MeetingControlView : ComponentBase
{
    [Inject]
    private ILogger<MeetingControlView> _logger { get; set; }
    [Inject] 
    private GoConfig Config { get; set;  }
    [Inject] 
    private ICallTelemetrySink CallTelemetrySink { get; set; }
    [Inject] 
    private ICallActionsPublisher CallActionsPublisher { get; set; }
    [Parameter]
    public required SynergyMeetingInfoMatched Meeting { get; set; }
    /// <summary>
    /// Passed to the publisher as the target of every action and reused as GatewayCallActivityId in
    /// telemetry, so both streams refer to the same call.
    /// </summary>
    [Parameter]
    public required string CallId { get; set;  }
    [Parameter]
    public required string TenantId { get; set;  }
    /// <summary>
    /// When true, SendCallAction stops right after the debug log: nothing is published or counted,
    /// no telemetry is emitted, and no re-render is requested.
    /// </summary>
    [Parameter]
    public bool Preview { get; set; } = false;
    /// <summary>
    /// Running click count per action type string, held for the life of this component instance.
    /// Keys are case-sensitive as passed, so "ViewChat" and "viewchat" would be counted separately.
    /// </summary>
    private ConcurrentDictionary<string, int> _callActionCount = new();
    /// <summary>
    /// Generated once per instance in "N" format, meaning 32 hex digits with no hyphens. Every
    /// telemetry event from this component is tagged with it, so events from one panel session can
    /// be grouped together.
    /// </summary>
    private string _telemetrySessionId = Guid.NewGuid().ToString("N");
    
    /// <summary>
    /// Shared handler for every button in the render tree. Emoji buttons leave actionValue as the
    /// empty default; the toggle and layout buttons pass a value from ActionValues.
    /// </summary>
    private void SendCallAction(string action, string actionValue = "")
    {
        // Logged before the Preview check, so preview clicks still show up in debug logs.
        _logger.JalviviaDebug($"Clicking action : {action} with action value: {actionValue}");
        if (Preview)
        {
            return;
        }
        try
        {
            // The action carries only the type and value; the target call is passed separately as
            // CallId.
            var callAction = new CallAction
            {
                ActionType = action,
                ActionValue = actionValue
            };
            // Runs before counting and telemetry. If publishing throws, control jumps to the
            // catch, so that click is neither counted nor reported.
            CallActionsPublisher.SendCallAction(callAction, CallId);
            // Adds the key with 1 on the first click, otherwise increments the stored value. The
            // returned value is the count after this click. For example, a third "LoveEmoji" click
            // yields 3.
            var updatedCount = _callActionCount.AddOrUpdate(callAction.ActionType, 1, (_, currentCount) => currentCount + 1);
            // Sends the cumulative count rather than 1. A consumer reading these events sees a
            // rising total for each action type within one telemetry session.
            SendCallActionTelemetry(callAction, updatedCount);
            // Asks Blazor to re-render after a successful send. This step is skipped when
            // publishing or telemetry throws.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Catches failures from publishing, counting and telemetry alike. The click is logged
            // and dropped, with no retry, and the exception does not reach the UI event handler.
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to send action type '{action}' with value '{actionValue}' to RabbitMq.");
        }
    }

    /// <summary>
    /// Builds one "event" record per click, tagged with the tenant, the call and this instance's
    /// session id, and carrying one value whose key is derived from the action type.
    /// </summary>
    private void SendCallActionTelemetry(CallAction callAction, int callActionCount)
    {
        var telemetry = new CallTelemetry
        {
            Kind = "event",
            TenantId = TenantId,
            Source = "connect_websites",
            GatewayCallActivityId = CallId,
            Tags =
            {
                ["telemetry_session_id"] = _telemetrySessionId
            }
        };

        // Lowercases the action type into the metric name. For example, "ToggleRaiseHand" becomes
        // "go.action.toggleraisehand". The action value, such as toggle or next, is not part of
        // the key, so the previous and next layout clicks both count under
        // "go.action.changelayout".
        var telemetryKey = $"go.action.{callAction.ActionType.ToLower()}";
        // The count is stored as a string, and DataType "int" tells the reader how to parse it
        // back.
        telemetry.Values[telemetryKey] = new CallTelemetryValue
        {
            Value = callActionCount.ToString(),
            DataType = "int"
        };

        // Called synchronously on the click path; an exception here is caught by SendCallAction
        // after the count has already been incremented.
        CallTelemetrySink.Emit(telemetry);
    }

    /// <summary>
    /// Hand-written render tree. Sequence numbers are fixed literals that rise in source order;
    /// Blazor's diffing matches elements across renders by these numbers, so a new element needs
    /// its own number and existing ones should not be renumbered. OpenElement and CloseElement
    /// calls must stay balanced: each CloseElement ends the most recently opened element and takes
    /// no sequence number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outermost container, opened at sequence 0 and closed by the last CloseElement in the
        // method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "meeting-controls-container card-container card-body no-scrollbar veldelor-bg-primary controls-font");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "meeting-controls");
        // AddMarkupContent inserts raw HTML as one unit and does not encode it. Blazor does not
        // track its inner elements separately, which is why static pieces such as titles and icons
        // use it while clickable elements are opened individually so they can carry onclick.
        builder.AddMarkupContent(4, "<div class=\"control-title veldelor-font\">Interactions</div>\n          ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "interactions-container veldelor-bg-accent controls-border");

        // The four emoji buttons follow the same pattern: a div with a test id, a class, an
        // onclick that sends the emoji action with an empty value, and static markup for its
        // image.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "data-testid", "love-emoji");
        builder.AddAttribute(9, "class", "interaction veldelor-drop-shadow");
        // The lambda captures a constant action name. EventCallback.Factory.Create with this as
        // the receiver makes Blazor treat the click as an event on this component.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("LoveEmoji")));
        builder.AddMarkupContent(11, "<div class=\"interaction-icon\"><img width=\"30dvh\" height=\"30dvh\" src=\"img/heart.png\" alt=\"Love emoji\"></div>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "data-testid", "laugh-emoji");
        builder.AddAttribute(15, "class", "interaction veldelor-drop-shadow");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("LaughEmoji")));
        builder.AddMarkupContent(17, "<div class=\"interaction-icon\"><img width=\"30dvh\" height=\"30dvh\" src=\"img/laugh.png\" alt=\"Laugh emoji\"></div>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "data-testid", "wave-emoji");
        builder.AddAttribute(21, "class", "interaction veldelor-drop-shadow");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ThumbsUpEmoji")));
        builder.AddMarkupContent(23, "<div class=\"interaction-icon\"><img width=\"30dvh\" height=\"30dvh\" src=\"img/thumbs-up.png\" alt=\"Thumbs up emoji\"></div>");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "data-testid", "applause-emoji");
        builder.AddAttribute(27, "class", "interaction veldelor-drop-shadow");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ApplauseEmoji")));
        builder.AddMarkupContent(29, "<div class=\"interaction-icon\"><img width=\"30dvh\" height=\"30dvh\" src=\"img/applause.png\" alt=\"Applause emoji\"></div>");
        builder.CloseElement();

        // Closes the interactions container opened at sequence 5; the four emoji divs are already
        // closed.
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n\n        ");

        // Opens the "Meeting features" section wrapper. It stays open until the second-to-last
        // CloseElement, after the layout and raise-hand controls, so those controls sit inside it.
        builder.OpenElement(31, "div");
        builder.AddMarkupContent(32, "<div class=\"meeting-controls-title control-title veldelor-font\">Meeting features</div>\n          ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "features-container features-container-section veldelor-bg-accent controls-border");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "features-container veldelor-bg-accent");

        // QR button. It sends "ControlsPageQR" with no value, unlike the three feature buttons
        // after it, which all send ActionValues.Toggle.
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "data-testid", "show-controls-qr");
        builder.AddAttribute(39, "class", "features veldelor-drop-shadow");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ControlsPageQR")));
        builder.AddMarkupContent(41, "<div class=\"features-icon controls-qr-fill\"><svg id=\"Layer_2\" data-name=\"Layer 2\" xmlns=\"http://www.w3.org/2000/svg\" width=\"3dvh\" height=\"3dvh\" viewBox=\"0 0 512 512\" fill=\"black\"><path d=\"M187.01,111.86h-58.01c-8.13,0-14.74,6.61-14.74,14.74v58.01c0,8.13,6.61,14.74,14.74,14.74h58.01c8.13,0,14.74-6.61,14.74-14.74v-58.01c0-8.13-6.61-14.74-14.74-14.74ZM180.75,178.36h-45.5v-45.5h45.5v45.5ZM386.5,111.86h-58.01c-8.13,0-14.74,6.61-14.74,14.74v58.01c0,8.13,6.61,14.74,14.74,14.74h58.01c8.13,0,14.75-6.61,14.75-14.74v-58.01c0-8.13-6.61-14.74-14.75-14.74ZM380.25,178.36h-45.5v-45.5h45.5v45.5ZM187.01,314.86h-58.01c-8.13,0-14.74,6.61-14.74,14.74v58.01c0,8.13,6.61,14.74,14.74,14.74h58.01c8.13,0,14.74-6.61,14.74-14.74v-58.01c0-8.13-6.61-14.74-14.74-14.74ZM180.75,381.36h-45.5v-45.5h45.5v45.5ZM236.75,118.86v26.25h23.42c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5h-31.63c-7.05,0-12.79-5.74-12.79-12.790v-34.46c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5ZM204.17,295.61c0,5.8-4.7,10.5-10.5,10.5h-31.63c-7.05,0-12.79-5.74-12.79-12.79v-34.46c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v26.25h23.42c5.8,0,10.5,4.7,10.5,10.5ZM270.67,324.82c0,7.05-5.74,12.79-12.79,12.79h-31.63c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h23.42v-26.25c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v34.46ZM249.67,379.61v-15.75h-24.5c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h31.36c7.8,0,14.14,6.34,14.14,14.14v30.82c0,7.05-5.74,12.79-12.79,12.79h-31.63c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h23.42ZM302.17,192.49v30.82c0,7.05-5.74,12.79-12.79,12.79h-21.13v13.47c0,7.71-6.27,13.98-13.98,13.98h-17.52v23.08c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5v-30.1c0-7.71,6.27-13.98,13.98-13.98h17.52v-13.47c0-7.71,6.27-13.98,13.98-13.98h19.94v-15.75h-24.5c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h31.36c7.8,0,14.14,6.34,14.14,14.14ZM313.54,276.36c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v42.74c0,7.79-6.34,14.14-14.14,14.14h-30.83c-7.05,0-12.79-5.74-12.79-12.79v-65.09c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v56.87h15.75v-35.88ZM193.96,215.11h20.71v-26.25c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v34.46c0,7.05-5.74,12.79-12.79,12.79h-21.13v20.54c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5v-28.33c0-7.28,5.92-13.21,13.21-13.21ZM345.25,325.36c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v26.25h20.71c7.28,0,13.21,5.93,13.21,13.21v28.33c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5v-20.54h-21.13c-7.05,0-12.79-5.74-12.79-12.79v-34.46ZM276.76,158.36v-25.51h-6.79c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h16.86c6.03,0,10.94,4.91,10.94,10.94v35.57c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5ZM121.25,234.36c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h27.55c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5h-27.55ZM114.02,286.63v-27.55c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v27.55c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5ZM315.5,363.86v15.75h13.53c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5h-44.39c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h9.86v-21.85c0-8.22,6.68-14.9,14.9-14.9h17.33c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5h-11.22ZM380.25,243.11v-12.25h-7.54c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h14.08c7.98,0,14.46,6.49,14.46,14.47v18.78c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5ZM357.5,276.13h22.75v-8.66c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v59.64c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5v-29.98h-22.75c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5ZM313.75,237.74c0-5.8,4.7-10.5,10.5-10.5h20.92c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5h-20.92c-5.8,0-10.5-4.7-10.5-10.5ZM480,143.21c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5V53h-90.21c-5.8,0-10.5-4.7-10.5-10.5s4.7-10.5,10.5-10.5h95.44c8.7,0,15.77,7.07,15.77,15.77v95.44ZM358.29,469.5c0-5.8,4.7-10.5,10.5-10.5h90.21v-90.21c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v95.44c0,8.69-7.07,15.77-15.77,15.77h-95.44c-5.8,0-10.5-4.7-10.5-10.5ZM153.71,42.5c0,5.8-4.7,10.5-10.5,10.5H53v90.21c0,5.8-4.7,10.5-10.5,10.5s-10.5-4.7-10.5-10.5V47.77c0-8.69,7.07-15.77,15.77-15.77h95.44c5.8,0,10.5,4.7,10.5,10.5ZM32,368.79c0-5.8,4.7-10.5,10.5-10.5s10.5,4.7,10.5,10.5v90.21h90.21c5.8,0,10.5,4.7,10.5,10.5s-4.7,10.5-10.5,10.5H47.77c-8.69,0-15.77-7.07-15.77-15.77v-95.44Z\" fill=\"black\" stroke=\"black\"></path></svg></div>\n                  Show QR\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n                ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "data-testid", "show-captions");
        builder.AddAttribute(45, "class", "features veldelor-drop-shadow");
        // Sends a toggle instead of an explicit on or off, so the component does not need to know
        // the current caption state and keeps none itself.
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ClosedCaptions", ActionValues.Toggle)));
        builder.AddMarkupContent(47, "<div class=\"features-icon captions-icon-fill\"><svg width=\"3dvh\" height=\"3dvh\" viewBox=\"0 0 18 24\" fill=\"black\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M7.24 14.42C7.58 14.42 7.76 14.6 7.76 14.94V17.2C7.76 19.24 6.6 20.16 4.48 20.16H4.44C2.32 20.16 1.16 19.26 1.16 17.2V8.8C1.16 6.84 2.32 5.84 4.44 5.84H4.48C6.6 5.84 7.76 6.84 7.76 8.8V10.72C7.76 11.06 7.58 11.24 7.24 11.24H6.86C6.52 11.24 6.32 11.06 6.32 10.72V9.16C6.32 7.72 5.78 7.14 4.46 7.14C3.14 7.14 2.6 7.72 2.6 9.16V16.84C2.6 18.28 3.14 18.86 4.46 18.86C5.78 18.86 6.32 18.28 6.32 16.84V14.94C6.32 14.6 6.52 14.42 6.86 14.42H7.24ZM16.0877 14.42C16.4277 14.42 16.6077 14.6 16.6077 14.94V17.2C16.6077 19.24 15.4477 20.16 13.3277 20.16H13.2877C11.1677 20.16 10.0077 19.26 10.0077 17.2V8.8C10.0077 6.84 11.1677 5.84 13.2877 5.84H13.3277C15.4477 5.84 16.6077 6.84 16.6077 8.8V10.72C16.6077 11.06 16.4277 11.24 16.0877 11.24H15.7077C15.3677 11.24 15.1677 11.06 15.1677 10.72V9.16C15.1677 7.72 14.6277 7.14 13.3077 7.14C11.9877 7.14 11.4477 7.72 11.4477 9.16V16.84C11.4477 18.28 11.9877 18.86 13.3077 18.86C14.6277 18.86 15.1677 18.28 15.1677 16.84V14.94C15.1677 14.6 15.3677 14.42 15.7077 14.42H16.0877Z\" fill=\"black\"></path></svg></div>\n                Show Captions\n              ");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n              ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "data-testid", "show-chat");
        builder.AddAttribute(51, "class", "features veldelor-drop-shadow");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ViewChat", ActionValues.Toggle)));
        builder.AddMarkupContent(53, "<div class=\"features-icon\"><svg width=\"3dvh\" height=\"3dvh\" viewBox=\"0 0 24 25\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M20.3982 24.403C20.3439 24.4271 20.2874 24.4432 20.2307 24.4518H20.1291C19.9511 24.4518 19.77 24.3793 19.6254 24.2291L15.9629 20.4222L15.8154 20.2689H15.6026H5.36086C2.7014 20.2689 0.5 18.009 0.5 15.1968V6.53159C0.5 3.7193 2.7014 1.45947 5.36086 1.45947H18.6079C21.2674 1.45947 23.4688 3.7193 23.4688 6.53159V15.2044C23.4688 17.0169 22.5497 18.6641 21.0929 19.5601L20.8548 19.7065V19.986V23.6777C20.8548 24.0042 20.6674 24.2856 20.4018 24.4013L20.4018 24.4013L20.3982 24.403Z\" stroke=\"black\"></path>\n                    <path class=\"veldelor-bg-primary\" d=\"M6.84808 8.95996H17.1204M6.84808 13.4044H17.1204\" stroke=\"black\" stroke-linecap=\"round\"></path></svg></div>\n                Show Chat\n              ");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n              ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "data-testid", "show-participants");
        builder.AddAttribute(57, "class", "features veldelor-drop-shadow");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ViewRoster", ActionValues.Toggle)));
        builder.AddMarkupContent(59, "<div class=\"features-icon\"><svg width=\"3dvh\" height=\"3dvh\" viewBox=\"0 0 26 24\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M22.3814 6.0023C22.3814 7.93657 20.8133 9.5046 18.8791 9.5046C16.9448 9.5046 15.3768 7.93657 15.3768 6.0023C15.3768 4.06803 16.9448 2.5 18.8791 2.5C20.8133 2.5 22.3814 4.06803 22.3814 6.0023Z\" stroke=\"black\"></path>\n                    <path d=\"M18.9998 10.2908C22.5887 10.2908 25.4996 13.2055 25.4996 16.7906V19.4851C25.4996 19.746 25.2862 19.9608 25.024 19.9608H12.9755C12.712 19.9608 12.4999 19.7487 12.4999 19.4851V16.7906C12.4999 13.2056 15.4148 10.2908 18.9998 10.2908Z\" stroke=\"black\"></path>\n                    <path d=\"M13.6465 5.20314C13.6465 7.80061 11.5408 9.90628 8.94331 9.90628C6.34584 9.90628 4.24017 7.80061 4.24017 5.20314C4.24017 2.60567 6.34584 0.5 8.94331 0.5C11.5408 0.5 13.6465 2.60567 13.6465 5.20314Z\" fill=\"white\" stroke=\"black\"></path>\n                    <path d=\"M9.1001 10.6287C13.8488 10.6287 17.7002 14.4851 17.7002 19.2288V22.7317C17.7002 23.1532 17.3559 23.5001 16.9318 23.5001H1.2684C0.842874 23.5001 0.5 23.1572 0.5 22.7317V19.2288C0.5 14.4853 4.35661 10.6287 9.1001 10.6287Z\" fill=\"white\" stroke=\"black\"></path></svg></div>\n                Show Participants\n              ");
        builder.CloseElement();

        // Closes the inner features-container opened at sequence 35. The outer features section
        // from sequence 33 stays open for the layout and raise-hand controls.
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n\n\n\n\n            ");

        // Layout switcher: a row with a left arrow, a static label and a right arrow. Only the
        // arrows are clickable.
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "layout-container veldelor-drop-shadow control-button-colors");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "data-testid", "previous-layout");
        builder.AddAttribute(65, "class", "arrow left mobile-friendly mobile-padding-left");
        // Both arrows send the same "ChangeLayout" action type and differ only in the value,
        // Previous here and Next on the right arrow.
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ChangeLayout", ActionValues.Previous)));
        builder.AddMarkupContent(67, "←");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                  ");
        builder.AddMarkupContent(69, "<div class=\"label\">Change Layout</div>\n                ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "data-testid", "next-layout");
        builder.AddAttribute(72, "class", "arrow right mobile-friendly mobile-padding-right");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ChangeLayout", ActionValues.Next)));
        builder.AddMarkupContent(74, "→");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n            ");

        // Raise-hand control, placed after the layout row inside the same features section. It
        // sends a toggle, like the feature buttons.
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "data-testid", "raise-hand");
        builder.AddAttribute(78, "class", "raise-hand-control veldelor-drop-shadow control-button-colors");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCallAction("ToggleRaiseHand", ActionValues.Toggle)));
        builder.AddMarkupContent(80, "<div><img width=\"30dvh\" height=\"30dvh\" class=\"raise-hand-spacing\" src=\"img/raised-hand.png\" alt=\"Raise hand emoji\"></div>\n              ");
        builder.AddMarkupContent(81, "<div class=\"raise-hand-label\">Raise Hand</div>");
        builder.CloseElement();

        // These four closes end, in order, the features section (sequence 33), the "Meeting
        // features" wrapper (31), the meeting-controls div (2) and the outer container (0).
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
