namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Static keys for values in the protected session store.
/// </summary>
public static class ProtectedSessionStoreKeys
{
    /// <summary>
    /// The key for meeting information.
    /// </summary>
    public static string KeyMeetingInformation = "meetingInformation";

    /// <summary>
    /// The key for signed out theme id.
    /// </summary>
    public static string KeySignedOutThemeId = "signedOutThemeId";
}
