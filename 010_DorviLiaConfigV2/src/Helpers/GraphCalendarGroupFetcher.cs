/*
 * Reads directory groups through Microsoft Graph so that calendar groups can be chosen. It fetches
 * a first page sorted by display name with an optional search, fetches follow-up pages from the
 * next link Graph returned, and gets member counts for many groups in one batch call. Each public
 * method builds its own Graph client from the connection's client ID, tenant, decrypted secret and
 * environment. Groups are mapped to view models whose Type is a readable label derived from the
 * group types and the security flag. GetNext depends on a link taken from an earlier page, so
 * GetCalendarGroupStart must come first.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Helpers
{
    public class GraphCalendarGroupFetcher : ICalendarGroupFetcher
    {
        private IGraphClientFactory _graphClientFactory;
        private ILogger<GraphCalendarGroupFetcher> _logger;

        public GraphCalendarGroupFetcher(ILogger<GraphCalendarGroupFetcher> logger, IGraphClientFactory graphClientFactory)
        {
            _logger = logger;
            _graphClientFactory = graphClientFactory;
        }
        /// <summary>
        /// Count is the total number of matching groups that Graph reports through $count, or 0
        /// when Graph returns no count.
        /// </summary>
        public async Task<CalendarGroupPage> GetCalendarGroupStart(GraphConnection graphConnection, int pageSize, int skip, string filter)
        {
            var graphClient = CreateGraphClient(graphConnection);

            CalendarGroupPage page = new CalendarGroupPage();

            GroupCollectionResponse? startGroups = await graphClient.Client.Groups.GetAsync(q =>
            {
                q.QueryParameters.Select = new[] { "id", "displayName", "description", "groupTypes", "securityEnabled" };
                // Top caps how many groups Graph puts in this first page. Later pages keep that
                // size through the next link.
                q.QueryParameters.Top = pageSize;
                q.QueryParameters.Orderby = new[] { "displayName" };
                q.QueryParameters.Count = true;
                // Graph's $search expects the property:value clause inside double quotes. For
                // example, filter sales is sent as "displayName:sales".
                if (!string.IsNullOrEmpty(filter))
                    q.QueryParameters.Search = $"\"displayName:{filter}\"";

                // Required for $count support on collections
                q.Headers.Add("ConsistencyLevel", "eventual");
            });

            page.Count = (int?)startGroups?.OdataCount ?? 0;
            page.CalendarGroups = ToCalendarGroups(startGroups?.Value).ToList();

            // An empty string rather than null marks the last page for callers that test with
            // IsNullOrEmpty.
            page.NextLink = startGroups?.OdataNextLink ?? "";

            return page;

        }
        /// <summary>
        /// The next link already carries the select, order, search and count options of the first
        /// request, so only the URL is needed. Count is not set on these pages.
        /// </summary>
        public async Task<CalendarGroupPage> GetNext(GraphConnection graphConnection, string nextLink)
        {
            var graphClient = CreateGraphClient(graphConnection);

            CalendarGroupPage page = new CalendarGroupPage();
            var nextGroups = await graphClient.Client.Groups.WithUrl(nextLink).GetAsync();

            // When Graph returns no value list, CalendarGroups and NextLink keep the page's
            // default values.
            if (nextGroups?.Value != null)
            {
                page.CalendarGroups = ToCalendarGroups(nextGroups.Value).ToList();
                page.NextLink = nextGroups.OdataNextLink;
            }

            return page;
        }
        public async Task<Dictionary<string, int?>> GetGroupMemberCount(GraphConnection graphConnection, List<string> groupIds)
        {
            var client = CreateGraphClient(graphConnection);

            try
            {
                _logger.JalviviaDebug("Getting Graph calendar member count");

                var result = new Dictionary<string, int?>();
                var batchRequestIdToGroupId = new Dictionary<string, string>();

                // Create the batch request content collection
                var batchRequest = new BatchRequestContentCollection(client.Client);

                BatchResponseContentCollection batchResponse;
                // Create requests and add to batch
                foreach (var groupId in groupIds)
                {
                    var request = client.Client.Groups[groupId].Members.GraphUser.ToGetRequestInformation(x =>
                    {
                        x.QueryParameters.Select = new[] { "userPrincipalName" };
                        x.QueryParameters.Top = 1;
                        x.QueryParameters.Count = true;

                        // Add header to enable advanced queries for count and top
                        x.Headers.Add("ConsistencyLevel", "eventual");
                    });

                    // Step IDs are generated by the batch, so this map is the only way to tie each
                    // response back to its group. A group ID given twice produces two steps that
                    // write the same key.
                    var requestId = await batchRequest.AddBatchRequestStepAsync(request);
                    batchRequestIdToGroupId[requestId] = groupId;
                }

                // All steps are sent together in one Batch.PostAsync call, and the responses are
                // then read back step by step.
                batchResponse = await client.Client.Batch.PostAsync(batchRequest);

                // Process responses
                foreach (var kvp in batchRequestIdToGroupId)
                {
                    var requestId = kvp.Key;
                    var groupId = kvp.Value;


                    GroupCollectionResponse? response = await batchResponse.GetResponseByIdAsync<GroupCollectionResponse>(requestId);
                    result[groupId] = (int?)response!.OdataCount;

                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure in building the batch, sending it or reading a step becomes an
                // Exception that carries only the friendly message.
                var userFriendlyException = GraphExceptionHelper.GetFriendlyErrorMessage(ex);

                throw new Exception($"Failed to read calendar groups: {userFriendlyException}");
            }
        }
        private MicrosoftGraphApiClient CreateGraphClient(GraphConnection graphConnection)
        {
            return _graphClientFactory.CreateGraphClient(
                graphConnection.ClientId,
                graphConnection.TenantId,
                EncryptionHelper.tryDecrypt(graphConnection.ClientSecret),
                graphConnection.MicrosoftEnvironment);
        }
        private GraphGroupViewModel ToCalendarGroup(Group group)
        {
            return new GraphGroupViewModel
            {
                Id = group.Id,
                Name = group.DisplayName,
                Description = group.Description,
                Type = GetGroupType(group)
            };
        }
        /// <summary>
        /// A null input gives an empty list, so a missing Value in a Graph response maps to an
        /// empty page.
        /// </summary>
        private IEnumerable<GraphGroupViewModel> ToCalendarGroups(IEnumerable<Group>? groups)
        {
            var calendarGroups = new List<GraphGroupViewModel>();

            if (groups == null)
            {
                return calendarGroups;
            }

            foreach (var group in groups)
            {
                calendarGroups.Add(ToCalendarGroup(group));
            }

            return calendarGroups;
        }
        /// <summary>
        /// The checks run in order. A group whose types include "Unified" is labelled Microsoft 365
        /// even when it is security-enabled. Otherwise the security flag decides, and every
        /// remaining group, including one with a null SecurityEnabled, is labelled a distribution
        /// group.
        /// </summary>
        private string GetGroupType(Group? group)
        {
            if (group == null)
            {
                return "";
            }

            if (group.GroupTypes?.Contains("Unified") ?? false)
            {
                return "Microsoft 365 Group";
            }

            if (group.SecurityEnabled ?? false)
            {
                return "Security Group";
            }

            return "Distribution group";

        }

    }
}
