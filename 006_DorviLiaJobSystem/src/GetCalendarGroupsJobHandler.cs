/*
 * Looks up Microsoft Graph groups for a calendar connection and returns at most 50 of them as id
 * and name pairs. Run takes the job, reads the payload and rejects EWS and Google connections. For
 * the Graph variants it picks auth and API URLs before building a client.
 * GetCalendarGroupsFromGraphApi queries groups by exact id or by display-name search and pages
 * through the results. If that throws, MissingGroupMemberReadRights inspects the token's claims so
 * the error can name the missing permission.
 */
using Microsoft.Graph.Authentication;
using Microsoft.Graph.Groups;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;
using CalendarGroup = DorviLia.Config.Library.Models.CalendarGroup;

namespace DorviLia.JobSystem;

public class GetCalendarGroupsJobHandler : IJobHandler
{
    private readonly IJobManager jobManager;

    public GetCalendarGroupsJobHandler(IJobManager jobManager)
    {
        this.jobManager = jobManager;
    }

    public JobType JobType => JobType.GetCalendarGroups;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (jobManager.TakeJob(job.JobId))
        {
            Console.WriteLine($"Taken job ID: {job.JobId}");
        }
        else
        {
            Console.WriteLine($"Can't take job ID: {job.JobId}");
            return;
        }

        jobManager.UpdateProgress(job.JobId, "Starting to gather data");

        var payload = jobManager.GetPayload<GetCalendarGroupsPayload>(job);
        var proxy = payload.ProxyServerDetails?.ToWebProxy();

        switch (payload.Connection.ConnectionType)
        {
            case ConnectionType.EWS:
                jobManager.CompleteInError(job.JobId, "Not supported for EWS");
                break;
            case ConnectionType.GOOGLE:
                jobManager.CompleteInError(job.JobId, "Not supported for Google Calendar");
                break;
            case ConnectionType.GRAPH:
            case ConnectionType.US_GOV_L4_GRAPH:
            case ConnectionType.US_GOV_L5_DOD_GRAPH:
                // For plain Graph, the payload's advanced URLs are used when non-null and the
                // defaults fill in otherwise. The two government types then overwrite both URLs
                // with their fixed values, so any advanced URLs are ignored for them.
                string authUrl = payload.Connection.GraphAdvancedAuthUrl ?? GraphUrlConfigs.GRAPH.AuthUrl;
                string apiUrl = payload.Connection.GraphAdvancedApiUrl ?? GraphUrlConfigs.GRAPH.ApiUrl;
                if (payload.Connection.ConnectionType == ConnectionType.US_GOV_L4_GRAPH)
                {
                    authUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl;
                    apiUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl;
                }
                else if (payload.Connection.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH)
                {
                    authUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl;
                    apiUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl;
                }
                // The client secret goes through tryDecrypt, and the payload proxy, which may be
                // null, is passed along with the chosen URLs.
                var client = new MicrosoftGraphApiClient(
                    payload.Connection.GraphClientId,
                    payload.Connection.GraphTenantId,
                    payload.Connection.GraphClientSecret.tryDecrypt(),
                    proxy: proxy,
                    apiUrl: apiUrl,
                    authUrl: authUrl
                );
                try
                {
                    var result = await GetCalendarGroupsFromGraphApi(client, job, payload.SearchTerm, proxy, apiUrl, authUrl);
                    jobManager.Complete(job.JobId, result, "Loading finished");
                }
                catch (Exception e)
                {
                    var error = e.Message;
                    // The rights check runs only after a failure and only adds a hint to the
                    // message; the job still ends in error either way.
                    if (MissingGroupMemberReadRights(client))
                    {
                        error = "Missing GroupMember.Read.All rights. " + error;
                    }
                    jobManager.CompleteInError(job.JobId, "Failed to get groups. " + error);
                }
                break;
        }
    }

    private async Task<List<CalendarGroup>> GetCalendarGroupsFromGraphApi(MicrosoftGraphApiClient client, Job job, string searchTerm, WebProxy proxy, string apiUrl, string authUrl)
    {
        // A search term that parses as a GUID is treated as a group id. Any other non-empty term
        // becomes a display-name search, and a null or empty term lists groups with no filter or
        // search.
        bool isGuid = Guid.TryParse(searchTerm, out _);

        // List groups.
        var groups = await client.Client.Groups.GetAsync((x) =>
        {
            // Only id and displayName are requested, the two fields copied into each
            // CalendarGroup.
            x.QueryParameters.Select = new[] { "id", "displayName" };
            if (isGuid)
            {
                //If this is an id - we don't need the search at all and get spot on results.
                x.QueryParameters.Filter = string.IsNullOrEmpty(x.QueryParameters.Filter)
                    ? $"id eq '{searchTerm}'"
                    : @$"{x.QueryParameters.Filter} and id eq '{searchTerm}'";
            }
            else if (!string.IsNullOrEmpty(searchTerm))
            { 
                // Graph's $search takes a quoted property:value clause and needs the
                // ConsistencyLevel: eventual header, so both are set together.
                x.QueryParameters.Search = "\"displayName:" + searchTerm + "\"";
                x.Headers.Add("ConsistencyLevel", "eventual");
            }
        });

        // The page iterator callback returns false once the list reaches this count, which stops
        // iteration; if the first page holds 100 groups, the list ends with exactly 50.
        int maxGroupsToFetch = 50;
        var calendarGroups = new List<CalendarGroup>();
        var pageIterator =
            Microsoft.Graph.PageIterator<Group, GroupCollectionResponse>.CreatePageIterator(client.Client,
                groups!, (g) =>
                {
                    calendarGroups.Add(new CalendarGroup()
                    {
                        Id = g.Id, 
                        Name = g.DisplayName
                    });
                    if (calendarGroups.Count >= maxGroupsToFetch)
                    {
                        return false;
                    }

                    return true;
                });
        await pageIterator.IterateAsync();
        
        return calendarGroups;
    }
    
    /// <summary>
    /// Returns true only when a token exists and none of its claim values equals one of the five
    /// group-read permission names; with no token it returns false, so no hint is added.
    /// </summary>
    private bool MissingGroupMemberReadRights(MicrosoftGraphApiClient client)
    {
        var token = client.AuthenticationProvider.Token;
        if (token == null)
        {
            return false;
        }

        var validRights = new List<string>
        {
            "GroupMember.Read.All",
            "Directory.Read.All",
            "Group.Read.All",
            "Group.ReadWrite.All",
            "GroupMember.ReadWrite.All"
        };
        if (!token.Claims.Any(x => validRights.Contains(x.Value)))
        {
            return true;
        }

        return false;
    }
}
