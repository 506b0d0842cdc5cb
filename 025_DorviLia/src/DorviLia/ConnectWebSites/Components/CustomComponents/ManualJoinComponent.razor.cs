/*
 * Lets the user type a meeting ID, password and meeting type. It validates them, builds a
 * SynergyMeetingInfoMatched with a generated URL, and passes it to the inherited JoinMeeting.
 * While _isWaitingForJoinResult is true, a spinner card replaces the form. Validation and join
 * failures come back to the form through _errorMessage. The back action returns to the join-choose
 * page for the same call and tenant.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Models.Core;
using Basicmeetingtype = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.FC.Library.Helpers;
using DorviLia.ConnectWebSites.Components.CustomComponents.MeetingCards;
using DorviLia.ConnectWebSites.Models;
using DorviLia.BlazorComponentLibrary.Components;

namespace DorviLia.ConnectWebSites.Components.CustomComponents;

public class ManualJoinComponent : CommonJoinComponentBase
{
    /// <summary>
    /// Null means no error is shown; it is cleared on each submit, on a meeting type change and on
    /// going back.
    /// </summary>
    private string _errorMessage = null;

    protected override bool CanRestoreJoinWithoutSupportedMeeting => true;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (!_isWaitingForJoinResult)
        {
            __builder.OpenComponent<ManualJoinForm>(0);
            __builder.AddComponentParameter(1, "ErrorMessage", _errorMessage);
            __builder.AddComponentParameter(2, "OnSubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ManualJoinData>(this, async (ManualJoinData data) => { await ManualJoinMeeting(data); }));
            __builder.AddComponentParameter(3, "OnBack", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => { GoBack(); }));
            // Clears a stale validation message as soon as the user switches meeting type.
            __builder.AddComponentParameter(4, "OnMeetingTypeChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => { _errorMessage = null; }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "meeting-controls-container");
            __builder.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorCard>(7);
            __builder.AddComponentParameter(8, "First", true);
            __builder.AddComponentParameter(9, "Last", true);
            // The spinner body is a nested fragment with its own builder, continuing the sequence
            // numbers from the outer tree.
            __builder.AddAttribute(10, "CardBody", new RenderFragment(__builder2 => {
                __builder2.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorSpinner>(11);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(12, "\n        ");
                __builder2.AddMarkupContent(13, "<p style=\"text-align: center; margin-top: 1rem;\">Joining meeting...</p>");
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    private async Task ManualJoinMeeting(ManualJoinData data)
    {
        _errorMessage = null;
        // Only surrounding whitespace is trimmed here; a null ID stays null and fails the check
        // below.
        string meetingId = data.Id?.Trim();

        // For example, PersonalRoom with ID "123" and no password passes, while TeamsMeeting with
        // the same input is rejected.
        if (string.IsNullOrWhiteSpace(meetingId) ||
            (string.IsNullOrWhiteSpace(data.Password) && data.MeetingType != Basicmeetingtype.BasicmeetingtypeEnum.PersonalRoom)) // Personal room only requires ID
        {
            _errorMessage = "All input fields must be filled to proceed";
            StateHasChanged();
            return;
        }

        // Only these three types are accepted, and any other value gets the prompt. Because the
        // field check runs first, empty fields with no type show the fill-in message instead.
        if (data.MeetingType != Basicmeetingtype.BasicmeetingtypeEnum.TeamsMeeting
            && data.MeetingType != Basicmeetingtype.BasicmeetingtypeEnum.PersonalRoom
            && data.MeetingType != Basicmeetingtype.BasicmeetingtypeEnum.OcmcC)
        {
            _errorMessage = "Please select a meeting type";
            StateHasChanged();
            return;
        }

        // Re-renders so the cleared error disappears before the awaited join starts.
        StateHasChanged();

        try
        {
            // Type conversion and URL building sit inside the try, so their exceptions also end in
            // the generic error message.
            var connectMeetingType = ConnectMeetingTypeIdentifier.FromBasicMeetingType(data.MeetingType);
            // For example, an ID typed as "123 456 789" is stored as "123456789".
            var manualMeetingInfo = new SynergyMeetingInfoMatched()
            {
                MeetingId = meetingId?.Replace(" ", ""), // Prettified may have spaces
                MeetingPassword = data.Password,
                MeetingTypeSuite = data.MeetingType,
                MeetingTypeConnect = connectMeetingType,
                MeetingUrl = MeetingUrlCreator.CreateUrlBasedOnMeetingType(
                    connectMeetingType,
                    meetingId,
                    data.Password
                )
            };

            // Any exception thrown by the inherited join call is caught below, and the form is
            // shown again with an error.
            await JoinMeeting(manualMeetingInfo);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Error while joining meeting");
            _errorMessage = "An error occurred while joining the meeting. Please try again.";
            _isWaitingForJoinResult = false; // Stop showing spinner
            StateHasChanged();
        }
    }

    private void GoBack()
    {
        // For example, CallId "abc" with TenantId "t1" gives "/join-choose/abc/t1"; with no tenant
        // it gives "/join-choose/abc".
        string join_choose_path = "/join-choose/" + CallId;
        if (!string.IsNullOrEmpty(TenantId))
        {
            join_choose_path += "/" + TenantId;
        }

        TryNavigateTo(_logger, join_choose_path, _navigationManager, true);

        // Cleared after the navigation attempt, so no error remains if the form is shown again.
        _errorMessage = null;
    }
}
