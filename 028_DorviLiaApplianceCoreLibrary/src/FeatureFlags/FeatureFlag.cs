namespace DorviLia.Appliance.Core.Library.FeatureFlags;

/// <summary>
/// Feature flags sent to Android clients and latest iOS client that doesn't back compat with repring client
/// </summary>
public static class FeatureFlag
{
    /// <summary>
    /// Default state: false.
    /// True state: Show the QR dialog automatically after N (3) number of seconds has passed into the controls being displayed. Seconds is determined by the Connect client and not part of Unleash state.
    /// </summary>
    public const string ConnectInMeetingQrControlsAutoShow = "connect-in-meeting-qr-controls-auto-show";

    /// <summary>
	/// Default state: false.
	/// True state: use zoom sdk clients for join.
	/// </summary>
	public const string UseZoomSDK = "use-zoom-sdk";

    /// <summary>
	/// Default state: false.
	/// True state: use node teams clients for join.
	/// </summary>
	public const string UseNodeMeetingClient = "use-node-meeting-client";

    /// <summary>
    /// Default state: false.
    /// True state: show a card in Discover telling the user which meetings they cannot join with Connect.
    /// </summary>
    public const string GoShowNotSupportedMeetingCards = "go-show-not-supported-meeting-cards";

    /// <summary>
    /// Default state: false.
    /// True state: use qos postgres on connect mgnt.
    /// </summary>
    public const string GWLUseCapacityHandler = "gwl-use-capacity-handler";

    /// <summary>
    /// Off: normal case with clickable external join url and option to join existing meeting.
    /// On: input meeting ID+passcode in NavigationHost and make POST-request to /join, which makes a call to YGG with correct meetingurl.
    /// </summary>
    public const string JoinByIdAndPassword = "join-by-id-and-password";

    /// <summary>
    /// Default state: false.
    /// True state: scale down the window and move it to lower right corner of screen for teams-light-client presentation (if GUI exists).
    /// </summary>
    public const string MinimizePresentationTeamsLightClient = "minimize-presentation-teams-light-client";

    /// <summary>
    /// Default state: false.
    /// True state: enable dark mode UI in SC client.
    /// </summary>
    public const string ConnectEnableDarkMode = "connect-enable-dark-mode";

    /// <summary>
    /// Default state: false.
    /// True state: a Google Chrome browser extension is in use, and we rely on the google-extension-signal to join meetings.
    /// </summary>
    public const string GoogleExtensionJoin = "google-extension-join";

    /// <summary>
    /// True state enables certain features in start-lobby to increase cpu usage, but produce earlier video stream.
    /// </summary>
    public const string StartLobbyAutoAdmitEarly = "start-lobby-auto-admit-early";

    /// <summary>
	/// Default state: false.
	/// True state: Google: Use setAutoPin in dual screen mode to switch between presentation and participants.
	/// </summary>
	public const string GoogleDualScreenUseAutoView = "google-dual-screen-use-auto-view";

    /// <summary>
    /// True state: Use 28 frames per second, increased container/window size, and force VP8 video codec.
    /// </summary>
    public const string PatchTeamsMediaConfig = "patch-teams-media-config";
}
