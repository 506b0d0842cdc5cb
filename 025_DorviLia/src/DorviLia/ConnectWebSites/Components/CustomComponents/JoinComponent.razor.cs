/*
 * Shows one of three views for joining a meeting: a "No meetings found" message when
 * SupportedMeetings is empty, the MeetingsView carousel when no meeting has been picked yet, or a
 * fading-in joining card for _meetingToJoin once one is set. The carousel hands the chosen meeting
 * back through OnClickButton to the inherited JoinMeeting, and the component re-renders after that
 * call returns.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConnectWebSites.Components.CustomComponents.MeetingCards;
using DorviLia.ConnectWebSites.Models;

namespace DorviLia.ConnectWebSites.Components.CustomComponents;

public class JoinComponent : CommonJoinComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The empty check comes first, so an empty list shows the message even when _meetingToJoin
        // is already set.
        if (!SupportedMeetings.Any())
        {
            __builder.AddMarkupContent(0, "<div data-testid=\"no-meetings-found\"><span>No meetings found</span></div>");
        }
        else if (_meetingToJoin == null)
        {
            __builder.OpenComponent<DorviLia.ConnectWebSites.Components.Pages.MeetingsView.MeetingsView>(1);
            __builder.AddComponentParameter(2, "SupportedMeetings", SupportedMeetings);
            // Created with this component as the receiver, so the component re-renders after the
            // awaited JoinMeeting completes.
            __builder.AddComponentParameter(3, "OnClickButton", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SynergyMeetingInfoMatched>(this, async (SynergyMeetingInfoMatched meeting) => { await JoinMeeting(meeting); }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "meeting-card-joining fade-in");
            __builder.OpenComponent<DorviLia.ConnectWebSites.Components.CustomComponents.MeetingCards.MeetingCardJoining>(6);
            __builder.AddComponentParameter(7, "Meeting", _meetingToJoin);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
}
