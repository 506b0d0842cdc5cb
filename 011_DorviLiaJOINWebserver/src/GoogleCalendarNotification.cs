/*
 * Builds a record from the headers of a calendar push notification, one header per field, so
 * callers can read the request's notification data as typed values rather than header lookups.
 */
using Microsoft.AspNetCore.Http;

public record GoogleCalendarNotification(
    string ChannelId,
    string ChannelToken,
    string ResourceId,
    string ResourceState,
    string ResourceUri,
    string MessageNumber,
    string ChannelExpiration)
{
    /// <summary>
    /// A header that is absent converts to null despite the null-forgiving marks, and a header sent
    /// with several values becomes one comma-joined string.
    /// </summary>
    public static GoogleCalendarNotification FromHeaders(IHeaderDictionary headers)
    {
        return new GoogleCalendarNotification(
            headers["X-Goog-Channel-Id"]!,
            headers["X-Goog-Channel-Token"]!,
            headers["X-Goog-Resource-Id"]!,
            headers["X-Goog-Resource-State"]!,
            headers["X-Goog-Resource-URI"]!,
            headers["X-Goog-Message-Number"]!,
            headers["X-Goog-Channel-Expiration"]!);
    }
}
