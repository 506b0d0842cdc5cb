/*
 * Renders a read-only panel for one call record: a header with a status badge, then three titled
 * sections of label and value rows. BuildRenderTree turns each field into a display string and
 * passes the rows to Section, which builds an h4 heading and a dl list of dt/dd pairs. The
 * formatting helpers replace blank or null values with "Not available" and hide the password and
 * most of the media host. Cdr is read without a null check, so it must be set before the first
 * render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Core.Models;
using System;

namespace DorviLia.ConfigV2.Components.ConnectCdr
{
    [Authorize(Policy = "ConfigAccess")]
    public class ConnectCdrDetailedView : ComponentBase
    {
        [Parameter, EditorRequired]
        public GatewayCallActivityCdrModel Cdr { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "call-details");

            builder.OpenElement(2, "header");
            builder.AddAttribute(3, "class", "details-header");
            builder.AddMarkupContent(4, "<div><h3>Call details</h3>\n    <p>Meeting information, connection settings and call timing</p></div>");
            builder.OpenElement(5, "span");
            // The end reason picks the badge colour: exactly "OK" gives status-success, null or
            // whitespace gives status-neutral, and any other text gives status-warning.
            builder.AddAttribute(6, "class", "status-badge " + StatusClass(Cdr.EndReason));
            builder.AddMarkupContent(7, "<span class=\"status-dot\" aria-hidden=\"true\"></span>");
            builder.AddContent(8, Value(Cdr.EndReason));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "cdr-details-sections");
            // Section returns a RenderFragment, so each section renders inside its own sequence
            // slot (11, 12, 13) and numbers its inner elements again from 0.
            builder.AddContent(11, Section("Meeting",
                ("Meeting ID", Value(Cdr.MeetingId)),
                ("Meeting URL", Value(Cdr.MeetingURL)),
                ("Meeting password", MaskPassword(Cdr.MeetingPassword)),
                ("End reason", Value(Cdr.EndReason))));
            builder.AddContent(12, Section("Connection",
                ("Gateway call ID", Value(Cdr.GatewayCallId)),
                ("Session ID", Value(Cdr.SessionId)),
                ("Media host", MaskMediaHost(Cdr.Mediahostname)),
                ("Dual screen", Cdr.DualScreen ? "Yes" : "No"),
                ("Scan to JOIN", Cdr.ConnectGo ? "Yes" : "No")));
            builder.AddContent(13, Section("Timing",
                ("Initiated", Time(Cdr.InitiatedAt)),
                ("Call start", Time(Cdr.ActualStartAt)),
                ("Call end", Time(Cdr.ActualEndAt))));
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Sequence numbers 5 to 8 repeat for every row because they mark positions in the source,
        /// which lets the renderer diff rows by position; an empty rows array yields an empty dl.
        /// </summary>
        private static RenderFragment Section(string title, params (string Label, string Value)[] rows) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-section");
            builder.OpenElement(2, "h4");
            builder.AddContent(3, title);
            builder.CloseElement();
            builder.OpenElement(4, "dl");
            foreach (var (label, value) in rows)
            {
                builder.OpenElement(5, "dt");
                builder.AddContent(6, label);
                builder.CloseElement();
                builder.OpenElement(7, "dd");
                builder.AddContent(8, value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// The match is case-sensitive, so "ok" or "Ok" falls through to status-warning.
        /// </summary>
        private static string StatusClass(string? endReason)
            => endReason == "OK" ? "status-success"
                : string.IsNullOrWhiteSpace(endReason) ? "status-neutral"
                : "status-warning";

        private static string Value(string? value)
            => string.IsNullOrWhiteSpace(value) ? "Not available" : value!;

        /// <summary>
        /// The month name comes from the current culture, and the value is shown as stored, with no
        /// time-zone conversion.
        /// </summary>
        private static string Time(DateTime? value)
            => value?.ToString("dd MMM yyyy, HH:mm:ss") ?? "Not available";

        /// <summary>
        /// A fixed eight-character mask is shown whatever the password's length, so its length is
        /// not revealed.
        /// </summary>
        private static string MaskPassword(string? password)
            => string.IsNullOrWhiteSpace(password) ? "Not available" : "••••••••";

        private static string MaskMediaHost(string? mediaHost)
        {
            if (string.IsNullOrWhiteSpace(mediaHost))
                return "Not available";

            // Only the part before the first dot stays visible: "abc.def.ghi" becomes
            // "abc.••••••••".
            var firstDotIndex = mediaHost.IndexOf('.');
            // No dot (-1) or a leading dot (0) leaves no leading label to show, so the whole host
            // is masked.
            if (firstDotIndex <= 0)
                return "••••••••";

            return mediaHost[..firstDotIndex] + ".••••••••";
        }
    }
}
