/*
 * Shows a demo join page for a call id taken from the route, with three made-up meetings in place
 * of real calendar data. Initialization loads the tenant's theme and logo, publishes a
 * splash-screen event for the call and fills SupportedMeetings. Rendering then picks one of three
 * bodies based on the call id, the test-mode flag and the live call state. After the first render
 * the page records the tenant id in session storage, where the signed-out page later reads it to
 * theme itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConnectWebSites.Components.CustomComponents;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Models;
using DorviLia.ConnectWebSites.Publishers;
using DorviLia.ConnectWebSites.Services;

namespace DorviLia.ConnectWebSites.Components.Pages
{
    /// <summary>
    /// The call and tenant ids are optional route segments. A missing segment leaves its parameter
    /// at the empty-string default.
    /// </summary>
    [Route("/static-meetings")]
    [Route("/static-meetings/{CallId}")]
    [Route("/static-meetings/{CallId}/{TenantId}")]
    public class StaticMeetingsPage : ComponentBase
    {
        [Inject]
        private IBelnoRixtectedSessionStorage SessionStorage { get; set; } = null!;

        [Inject]
        private ISplashScreenPublisher SplashScreenPublisher { get; set; } = null!;

        [Inject]
        private ICallStateNotifier CallStateNotifier { get; set; } = null!;

        [Inject]
        private GoConfig GoConfig { get; set; } = null!;

        [Inject]
        private IThemeStateService ThemeStateService { get; set; } = null!;

        [Parameter]
        public string CallId { get; set; } = "";

        [Parameter]
        public string TenantId { get; set; } = "";

        /// <summary>
        /// Filled once in OnInitializedAsync and passed to JoinComponent. It stays empty when
        /// CallId is blank.
        /// </summary>
        private List<SynergyMeetingInfoMatched> SupportedMeetings { get; set; } = new();

        private QuickConnectTheme _loadedTheme = null!;
        private string _logo = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Static Meetings")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "veldelor-bg-primary main");
            builder.AddAttribute(6, "style", $"--background-color: {_loadedTheme?.BackgroundColor}; --font-color: {_loadedTheme?.FontColor}; --accent-color: {_loadedTheme?.AccentColor}");
            builder.OpenComponent<VeldelorHeader>(7);
            builder.AddComponentParameter(8, "LogoOverride", _logo);
            builder.CloseComponent();
            // The branches are checked in order. A blank CallId wins over everything. In test
            // mode, short-circuiting skips the call check. Otherwise the notifier decides.
            // CallExists runs on each render, so a call that starts or ends switches the branch on
            // the next re-render.
            if (string.IsNullOrWhiteSpace(CallId))
            {
                builder.AddMarkupContent(9, "<h3>CallId missing</h3>");
            }
            else if (GoConfig.IsComponentTestMode || CallExists())
            {
                builder.OpenComponent<JoinComponent>(10);
                builder.AddComponentParameter(11, "SupportedMeetings", SupportedMeetings);
                builder.AddComponentParameter(12, "CallId", CallId);
                builder.AddComponentParameter(13, "TenantId", TenantId);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<VeldelorCard>(14);
                builder.AddComponentParameter(15, "First", true);
                builder.AddComponentParameter(16, "Last", true);
                // The card body is passed as a render fragment, so the card component places the
                // text inside its own markup.
                builder.AddAttribute(17, "CardBody", (RenderFragment)(cardBuilder => cardBuilder.AddMarkupContent(18, "<p> Call does not exist </p>")));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Only the first tenant id seen in the session is stored. A later visit with
                // another tenant does not overwrite it until SignedOut clears the entry. A blank
                // TenantId writes nothing.
                if (string.IsNullOrWhiteSpace(await SessionStorage.GetAsync<string>(ProtectedSessionStoreKeys.KeySignedOutThemeId)) && !string.IsNullOrWhiteSpace(TenantId))
                {
                    await SessionStorage.SetAsync(ProtectedSessionStoreKeys.KeySignedOutThemeId, TenantId);
                }
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Without a call id nothing is loaded or published, which matches the "CallId missing"
            // branch of the render.
            if (string.IsNullOrWhiteSpace(CallId))
            {
                return;
            }

            // TenantId is empty here when the route has only a call id, and the theme service
            // receives it as is.
            _loadedTheme = await ThemeStateService.GetTheme(TenantId);
            _logo = await ThemeStateService.GetLogo(TenantId);

            // Published once per initialization, before the meetings are built.
            SplashScreenPublisher.PublishSplashScreen("select_screen", CallId, TenantId, false);

            SupportedMeetings.Add(MakeDummyMeeting(BasicmeetingtypeEnum.MsTeams));
            SupportedMeetings.Add(MakeDummyMeeting(BasicmeetingtypeEnum.Zoom));
            SupportedMeetings.Add(MakeDummyMeeting(BasicmeetingtypeEnum.GoogleMeet));
        }

        /// <summary>
        /// Checks for a blank id itself and returns false without asking the notifier, even though
        /// the render already tests CallId first.
        /// </summary>
        private bool CallExists()
        {
            if (string.IsNullOrWhiteSpace(CallId))
            {
                return false;
            }

            return CallStateNotifier.IsCallActive(CallId);
        }

        /// <summary>
        /// Builds one placeholder meeting for a type, using the configured static URL for that
        /// type. Start times step by one hour per type so the list reads as a schedule. If called
        /// at 10:00, Teams runs 10:00–11:00, Zoom 11:00–12:00 and Google Meet 12:00–13:00. Each
        /// case reads DateTimeOffset.Now on its own, so the starts can also differ by the time
        /// between calls.
        /// </summary>
        private SynergyMeetingInfoMatched MakeDummyMeeting(BasicmeetingtypeEnum meetingType)
        {
            string dummySubject;
            string meetingTypeConnect;
            string meetingUrl;
            string location;
            DateTimeOffset timeStart;
            DateTimeOffset timeEnd;
            string meetingId;
            string vcId;
            switch (meetingType)
            {
                case BasicmeetingtypeEnum.MsTeams:
                    dummySubject = "Connect Teams Demo";
                    meetingTypeConnect = "Teams";
                    meetingUrl = GoConfig.StaticTeamsMeetingUrl;
                    location = "Microsoft Teams";
                    timeStart = DateTimeOffset.Now;
                    timeEnd = timeStart.AddHours(1);
                    meetingId = "teamsId";
                    vcId = "teamsVcId";
                    break;

                case BasicmeetingtypeEnum.Zoom:
                    dummySubject = "Connect Zoom Demo";
                    meetingTypeConnect = "Zoom";
                    meetingUrl = GoConfig.StaticZoomMeetingUrl;
                    location = "Zoom";
                    timeStart = DateTimeOffset.Now.AddHours(1);
                    timeEnd = timeStart.AddHours(1);
                    meetingId = "zoomId";
                    vcId = "zoomVcId";
                    break;

                case BasicmeetingtypeEnum.GoogleMeet:
                    dummySubject = "Connect Meet Demo";
                    meetingTypeConnect = "GoogleMeet";
                    meetingUrl = GoConfig.StaticGoogleMeetsMeetingUrl;
                    location = "Google Meet";
                    timeStart = DateTimeOffset.Now.AddHours(2);
                    timeEnd = timeStart.AddHours(1);
                    meetingId = "meetId";
                    vcId = "meetVcId";
                    break;

                // The page passes only the three handled types. This branch covers any other enum
                // value with an empty URL and a slot three hours ahead.
                default:
                    dummySubject = "Unknown Meeting";
                    meetingTypeConnect = "";
                    meetingUrl = "";
                    location = "Unknown";
                    timeStart = DateTimeOffset.Now.AddHours(3);
                    timeEnd = timeStart.AddHours(1);
                    meetingId = "unknown";
                    vcId = "unknown";
                    break;
            }

            // Passwords and the conference URI are empty. Every meeting gets the same organizer
            // and the same three Microsoft Graph attendees.
            return new SynergyMeetingInfoMatched
            {
                Subject = dummySubject,
                TimeStart = timeStart,
                TimeEnd = timeEnd,
                MeetingTypeSuite = meetingType,
                MeetingTypeConnect = meetingTypeConnect,
                MeetingUrl = meetingUrl,
                MeetingId = meetingId,
                MeetingPassword = "",
                VideoConferenceUri = "",
                VideoConferenceId = vcId,
                VideoConferencePassword = "",
                Location = location,
                OrganizerName = "Demo Organizer",
                OrganizerEmail = "organizer@example.com",
                Participants =
                [
                    new Microsoft.Graph.Models.Attendee
                    {
                        EmailAddress = new Microsoft.Graph.Models.EmailAddress
                        {
                            Address = "dt@example.com",
                            Name = "Denver Tiara"
                        }
                    },
                    new Microsoft.Graph.Models.Attendee
                    {
                        EmailAddress = new Microsoft.Graph.Models.EmailAddress
                        {
                            Address = "mj@example.com",
                            Name = "Mike Jamal"
                        }
                    },
                    new Microsoft.Graph.Models.Attendee
                    {
                        EmailAddress = new Microsoft.Graph.Models.EmailAddress
                        {
                            Address = "sb@example.com",
                            Name = "Sara Butler"
                        }
                    }
                ]
            };
        }
    }
}
