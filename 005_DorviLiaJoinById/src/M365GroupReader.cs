/*
 * Resolves the configured Microsoft 365 group IDs into the user principal names whose calendars
 * should be read. Each group's user members are fetched through Microsoft Graph and paged through
 * with PageIterator, and the names from all groups are merged into one list without duplicates.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JoinById;

public class M365GroupReader : IM365GroupReader
{
    private readonly ILogger<M365GroupReader> _logger;
    private readonly JoinByIdConfig _config;

    private readonly GraphServiceClient _client;

    public M365GroupReader(JoinByIdConfig config, MicrosoftGraphApiClient microsoftGraphApiClient, ILogger<M365GroupReader> logger)
    {
        _logger = logger;
        _config = config;

        _client = microsoftGraphApiClient.Client;
    }

    public async Task<List<string>> GetCalendarsFromGroups(CancellationToken cancellationToken)
    {
        var calendars = new List<string>();

        var groupIDs = _config.CalendarGroupIds.ToList();
        // With no groups configured, an empty list is returned without any Graph calls.
        if (!groupIDs.Any())
        {
            _logger.JalviviaInformation("No calendar groups configured");
            return calendars;
        }

        foreach (var groupID in groupIDs)
        {
            // Only userPrincipalName is requested, 500 users per page; any Graph error propagates
            // to the caller.
            var members = await _client.Groups[groupID].Members.GraphUser.GetAsync((config) =>
            {
                config.QueryParameters.Select = ["userPrincipalName"];
                config.QueryParameters.Top = 500;
            }, cancellationToken);
            var iterator = PageIterator<User, UserCollectionResponse>.CreatePageIterator(_client, members, (user) =>
            {
                calendars.Add(user.UserPrincipalName);

                // return true to continue iterating
                return true;
            });
            await iterator.IterateAsync(cancellationToken);
        }

        // A user who belongs to several groups appears only once; the default string comparison
        // used here is case-sensitive.
        return calendars.Distinct().ToList();
    }
}
