using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Blazor.Analytics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviLia.ConnectWebSites.Components.CustomComponents.MeetingCards;
using DorviLia.ConnectWebSites.Models;
using DorviLia.Core.Library;

namespace DorviLia.ConnectWebSites.Components.Pages.MeetingsView;

/// <summary>
/// Carousel of meeting cards. A JS scroll listener reports which card is in view; swipes and joins
/// go to analytics, and the meeting in view is the one joined.
/// </summary>
public class MeetingsView : ComponentBase
{
    /// <summary>
    /// Index into SupportedMeetings of the card last reported in view. TriggerEvent joins this
    /// meeting.
    /// </summary>
    private int _meetingIndexInView;
    private int _closestMeetingIndex;
    /// <summary>
    /// Once set, nothing here sets it back, so each instance joins at most once.
    /// </summary>
    private bool _confirming; // Disallow scrolling when confirming
    private bool _firstMeetingIndexSet;

    private DotNetObjectReference<MeetingsView> _dotNetHelper;

    [Inject] private IAnalytics Analytics { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }

    [Parameter] public required List<SynergyMeetingInfoMatched> SupportedMeetings { get; set; }
    [Parameter] public EventCallback<SynergyMeetingInfoMatched> OnClickButton { get; set; }
    [Parameter] public bool Preview {get;set;}

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "carousel");
        __builder.AddAttribute(2, "class", "veldelor-carousel-container");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "data-testid", "meetings-container");
        __builder.AddAttribute(5, "class", "veldelor-carousel-inner no-scrollbar");
        __builder.AddAttribute(6, "style", GetScrollStyle());
        for (int index = 0; index < SupportedMeetings.Count; index++)
        {
            var meeting = SupportedMeetings[index];
            __builder.OpenComponent<MeetingCard>(7);
            __builder.AddComponentParameter(8, "Meeting", meeting);
            __builder.AddComponentParameter(9, "OnClickButton", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, async (bool buttonPressed) => { await TriggerEvent(buttonPressed); }));
            __builder.AddComponentParameter(10, "FirstCard", IsFirstMeetingCard(meeting.MeetingId, meeting.VideoConferenceId));
            __builder.AddComponentParameter(11, "LastCard", IsLastMeetingCard(meeting.MeetingId, meeting.VideoConferenceId));
            __builder.AddComponentParameter(12, "Index", index);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [JSInvokable]
    public void OnElementScrolledIntoView(string elementId)
    {
        // The meeting closest to now is initially selected and in view.
        // Therefore, we have to wait until another meeting is scrolled into view
        // so that we don't immediately triggerer future meeting analytics.
        // This'll likely be the case anyway since the HTML initialiser does it for us
        // but if that ever changes, this will be handling it anyway :)
        if (!_firstMeetingIndexSet)
        {
            // elementId is parsed as the card's position in SupportedMeetings. Swipe tracking
            // starts only once the closest meeting has been reported.
            if (int.Parse(elementId) == _closestMeetingIndex)
                _firstMeetingIndexSet = true;
        }
        else
        {
            // Only accurate as long as all cards are exactly the same width
            // Unless we track the exact change in this value by applying the width
            if (int.Parse(elementId) > _meetingIndexInView)
                Analytics.TrackEvent("swipe_right");
            else if (int.Parse(elementId) < _meetingIndexInView)
                Analytics.TrackEvent("swipe_left");
        }
        
        // Updated in both branches, so the next report is compared against the card now in view.
        _meetingIndexInView = int.Parse(elementId);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs before the listener is set up, so _closestMeetingIndex is already known when
            // the first scroll report arrives.
            await FindClosestMeetingToNow();

            _dotNetHelper = DotNetObjectReference.Create(this);
            await JsRuntime.InvokeVoidAsync("setupScrollListener", _dotNetHelper, ".meeting-card-container", 0.5);
        }

        await base.OnAfterRenderAsync(firstRender);
    }

    private async Task FindClosestMeetingToNow()
    {
        // A fixed clock under COMPONENT_TEST keeps the closest-meeting choice the same on every
        // test run.
        DateTimeOffset now = EnvironmentVariable.GetBool("COMPONENT_TEST")
            ? new DateTimeOffset(new DateTime(2025, 3, 1, 10, 30, 0), TimeSpan.Zero)
            : DateTimeOffset.UtcNow;

        string meetingIdClosestToNow = "";
        // The strict less-than keeps the earlier meeting on a tie. For example, at 10:30 meetings
        // at 10:00 and 11:00 are both 30 minutes away, and the one listed first wins.
        long previousMinimumDifference = long.MaxValue;
        foreach (SynergyMeetingInfoMatched m in SupportedMeetings)
        {
            // Meetings with no start time are never chosen. If none has one, nothing is scrolled
            // and _closestMeetingIndex stays 0.
            if (m.TimeStart == null) continue;
                if (Math.Abs(((DateTimeOffset)m.TimeStart).Ticks - now.Ticks) < previousMinimumDifference)
                {
                    previousMinimumDifference = Math.Abs(((DateTimeOffset)m.TimeStart).Ticks - now.Ticks);
                    meetingIdClosestToNow = m.MeetingId;
                }
        }

        if (!string.IsNullOrEmpty(meetingIdClosestToNow))
        {
            // FindIndex returns the first card with this MeetingId. With repeated IDs, that can be
            // an earlier card than the one chosen above.
            _closestMeetingIndex = SupportedMeetings.FindIndex(x => x.MeetingId == meetingIdClosestToNow);
            await JsRuntime.InvokeVoidAsync("showMeeting", $"h-{_closestMeetingIndex}");
            StateHasChanged();
        }
    }

    private string GetScrollStyle()
    {
        // Hidden overflow stops the carousel scrolling while a join is being confirmed.
        return _confirming ? "overflow-x: hidden" : "";
    }

    // So far, we treat meetings with the same meeting ID as baggage added to the same meeting and fail to move
    // towards the next meeting within the list. This should let us avoid that.
    // 
    // We use a combination of meeting and video IDs, but considering the unlikelihood of a match failure
    // Even just using the ID itself likely won't cause an error... Unless maybe some clients don't provide IDs?
    private bool IsFirstMeetingCard(string meetingId, string videoConferenceId)
    {
        // First() and Last() throw on an empty list. Two cards with the same meeting and video IDs
        // would both be flagged.
        return SupportedMeetings.First().MeetingId == meetingId && SupportedMeetings.First().VideoConferenceId == videoConferenceId;
    }

    private bool IsLastMeetingCard(string meetingId, string videoConferenceId)
    {
        return SupportedMeetings.Last().MeetingId == meetingId && SupportedMeetings.Last().VideoConferenceId == videoConferenceId;
    }

    // Workaround:
    // onscrollsnapchange behaves unreliably
    // If the transition is too quick, the event won't be triggered until scrolling reaches a stop
    // This, combined with the change in width caused by the accent bar
    // Results in a strange flicker when confirmation is actualised
    private async Task ScrollIntoView()
    {
      await JsRuntime.InvokeVoidAsync("showMeeting", $"j-{_meetingIndexInView}");
    }

    private async Task SendGoogleAnalyticsJoinEvent(bool buttonPressed)
    {
        if (buttonPressed)
            await Analytics.TrackEvent("join_by_button_press");
        else
            await Analytics.TrackEvent("join_by_swipe_up");

    }

  /// <summary>
  /// The bool only says how the join was triggered. It does not carry the card's index.
  /// </summary>
  private async Task TriggerEvent(bool buttonPressed)
  {
    // In preview mode, we use this as a simple animation showing how the carousel works
    if (Preview || _confirming)
    {
      return;
    }

    // Set before the first await, so triggers arriving during the awaits below are ignored.
    _confirming = true;
    await ScrollIntoView();
    // Joins the meeting last reported in view, not necessarily the card whose button fired.
    await OnClickButton.InvokeAsync(SupportedMeetings[_meetingIndexInView]);
    await SendGoogleAnalyticsJoinEvent(buttonPressed);
    // Re-renders so GetScrollStyle applies the hidden overflow.
    StateHasChanged();
  }
}
