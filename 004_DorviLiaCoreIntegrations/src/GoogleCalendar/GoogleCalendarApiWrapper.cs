/*
 * Lists Google Workspace calendar resources (rooms) through the Admin Directory API, using the
 * base wrapper for authentication. GetCalendars either fetches all resources or, given search
 * text, runs two prefix queries, one on name and one on resource email, and merges them without
 * duplicates. Each query pages through results 50 at a time until no next-page token is returned.
 * Every call builds a new DirectoryService, and so a new credential, from GetInitializer.
 */
using System.Linq;
using System.Threading.Tasks;
using Google;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using System.Net;
using System.Collections.Generic;
using Google.Apis.Calendar.v3;
using Newtonsoft.Json;
using System;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Integrations.GoogleCalendar;

public class GoogleCalendarApiWrapper : GoogleApiWrapper
{
    /// <summary>
    /// The Directory API alias for the authenticated account's own customer. TestConnection passes
    /// the same literal directly.
    /// </summary>
    private const string _customer = "my_customer";
    
    public GoogleCalendarApiWrapper(ILogger logger, string actOnBehalfOf, string serviceAccountKeyJson, string clientId, string clientSecret, string userAccountRefreshToken, WebProxy proxy = null)
        : base(logger, "Synergy JOIN", actOnBehalfOf, serviceAccountKeyJson, clientId, clientSecret, userAccountRefreshToken, proxy)
    {
        
    }
    private CalendarService GetCalendarService(string scope=null)
    {
        return new CalendarService(GetInitializer(scope));
    }

    private DirectoryService GetDirectoryService(string scope=null)
    {
        return new DirectoryService(GetInitializer(scope));
    }

    public async Task<List<CalendarResource>> GetCalendars(string searchString = null)
    {
        // Null, empty or whitespace-only search text lists every resource.
        if (!string.IsNullOrWhiteSpace(searchString))
        {
            var escapedSearchString = EscapeCalendarQueryValue(searchString);
            // Search text made only of quotes, backslashes, control characters or spaces becomes
            // empty once cleaned, and falls back to listing everything.
            if (string.IsNullOrWhiteSpace(escapedSearchString))
            {
                return await GetCalendarsByQuery();
            }

            // The trailing * makes each query a prefix match; for example, "Board" becomes
            // name:'Board*'.
            var resourcesByName = await GetCalendarsByQuery($"name:'{escapedSearchString}*'");
            var resourcesById = await GetCalendarsByQuery($"resourceEmail:'{escapedSearchString}*'");
            // Name matches come first, so a resource found by both queries keeps its name-query
            // copy. Grouping by ResourceEmail removes the second copy.
            return resourcesByName.Concat(resourcesById).GroupBy(x => x.ResourceEmail).Select(x => x.First()).ToList();
        }
        return await GetCalendarsByQuery();
    }

    /// <summary>
    /// A null query lists all resources of the customer.
    /// </summary>
    private async Task<List<CalendarResource>> GetCalendarsByQuery(string query=null)
    {
        List<CalendarResource> calendarResources = new();
        var request = GetDirectoryService().Resources.Calendars.List(_customer);
        request.MaxResults = _maxApiPageSize;
        request.Query = query;
        var response = await request.ExecuteAsync();
        // Items can be null on an empty page, hence the empty-list fallback.
        calendarResources.AddRange(response.Items?.ToList() ?? new List<CalendarResource>());
        // The same request object is reused with only PageToken changed, so MaxResults and Query
        // stay the same on every page.
        while (!string.IsNullOrEmpty(response.NextPageToken))
        {
            request.PageToken = response.NextPageToken;
            response = await request.ExecuteAsync();
            calendarResources.AddRange(response.Items?.ToList() ?? new List<CalendarResource>());
        }
        return calendarResources;
    }

    /// <summary>
    /// Drops characters instead of escaping them: control characters, single quotes and backslashes
    /// are removed, then whitespace is trimmed. For example, " O'Neil " becomes "ONeil".
    /// </summary>
    private static string EscapeCalendarQueryValue(string value)
    {
        return new string(value
            .Where(c => !char.IsControl(c) && c != '\'' && c != '\\')
            .ToArray()).Trim();
    }

    /// <summary>
    /// Fetches at most one resource to confirm that the credentials and directory access work. Any
    /// auth or permission error comes out as the exception thrown by ExecuteAsync.
    /// </summary>
    public async Task TestConnection()
    {
        // Listing resources from actOnBehalfOf account
        var request = GetDirectoryService().Resources.Calendars.List("my_customer");
        request.MaxResults = 1; // Try to fetch a single entry

        await request.ExecuteAsync();
    }
}
