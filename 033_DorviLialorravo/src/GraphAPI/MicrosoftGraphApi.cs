using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.lorravo.GraphAPI
{
    /// <summary>
    /// Wraps a GraphServiceClient for user lookups and batched folder reads across many mailboxes.
    /// </summary>
    public class MicrosoftGraphApi
    {
        public class EmailFetchParameters
        {
            public string EmailAddress { get; set; }
            /// <summary>
            /// Only messages modified strictly after this value are fetched, so a message modified
            /// at exactly this instant is not returned.
            /// </summary>
            public DateTime LastRetrievedTimestamp { get; set; }
        }

        public class MessagesInMailbox
        {
            public string EmailAddress { get; set; }
            public List<Message> Messages { get; set; } = new List<Message>();
        }

        private readonly ILogger _logger;
        GraphServiceClient _client;

        // Request specific properties (probably don't even need these as they are already contained in the Exchange Invite but keeping for record keeping)
        public const string cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
        public const string isRecurringPropertyId = "Boolean {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x5";

        /// <summary>
        /// Must list the same ids as the two constants above, because this filter chooses which
        /// extended properties are expanded on each message.
        /// </summary>
        private const string allRelevantExtendedPropertiesExpandString = "singleValueExtendedProperties($filter=id eq 'Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23' or id eq 'Boolean {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x5')";

        /// <summary>
        /// Retry handler option used for Microsoft Graph requests.
        /// </summary>
        public Microsoft.Kiota.Http.HttpClientLibrary.Middleware.Options.RetryHandlerOption RetryHandler
        {
            // Each read builds a new option with up to 3 retries and a 2-second delay, and never
            // retries a 401.
            get
            {
                return new Microsoft.Kiota.Http.HttpClientLibrary.Middleware.Options.RetryHandlerOption
                {
                    MaxRetry = 3,
                    Delay = 2,
                    ShouldRetry = (delay, attempt, httpResponse) =>
                    {
                        _logger.JalviviaDebug($"Request returned status code {httpResponse.StatusCode}", null, nameof(RetryHandler));
                        if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Don't retry if authentication fails
                            return false;
                        }
                        // Attempt 3 is the last allowed here, and returning false then stops
                        // retrying even if MaxRetry were raised.
                        if (attempt == 0)
                        {
                            _logger.JalviviaDebug($"Request failed, let's retry after a delay of 2 seconds", null, nameof(RetryHandler));
                        }
                        else if (attempt == 3)
                        {
                            _logger.JalviviaDebug($"This was the last retry attempt {attempt}", null, nameof(RetryHandler));
                            return false;
                        }
                        else
                        {
                            _logger.JalviviaDebug($"This was retry attempt {attempt}, let's retry after a delay of 2 seconds", null, nameof(RetryHandler));
                        }
                        return true;
                    }
                };
            }
        }

        public MicrosoftGraphApi(GraphServiceClient client, ILogger logger)
        {
            _client = client;
            _logger = logger;
        }

        public async Task<string> GetUserEmailAddress(string id)
        {
            try
            {
                // Returns null when the user has no Mail value or when the lookup throws; any
                // exception is logged and swallowed.
                return (await _client.Users[id].GetAsync())?.Mail;
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning($"Could not fetch Teams user record with id {id}, {e}", null, nameof(GetUserEmailAddress));
                return null;
            }
        }

        /// <summary>
        /// Fetches the new messages in the deleted items folder of all the given mailboxes using the Microsoft Graph batch API.
        /// Responses are grouped under <see cref="MessagesInMailbox" /> class with EmailAddress identifier
        /// </summary>
        /// <param name="emailFetchParameters">List of <see cref="EmailFetchParameters"/> that contains email and retrieval timestamp information</param>
        /// <returns><see cref="MessagesInMailbox" /></returns>
        public Task<List<MessagesInMailbox>> BatchFetchNewDeletedEmails(List<EmailFetchParameters> emailFetchParameters, CancellationToken cancellationToken)
        {
            return BatchFetchEmails(emailFetchParameters, "deleteditems", cancellationToken);
        }

        public Task<List<MessagesInMailbox>> BatchFetchNewSentEmails(List<EmailFetchParameters> emailFetchParameters, CancellationToken cancellationToken)
        {
            return BatchFetchEmails(emailFetchParameters, "sentitems", cancellationToken);
        }
        /// <summary>
        /// Advanced batch fetch call that uses Microsoft Graph batch API to fetch the messages of a folder for all the mailboxes.
        /// Responses are grouped under <see cref="MessagesInMailbox" /> class with EmailAddress identifier
        /// </summary>
        /// <param name="emailFetchParameters">List of <see cref="EmailFetchParameters"/> that contains email and retrieval timestamp information</param>
        /// <returns><see cref="MessagesInMailbox" /></returns>
        internal async Task<List<MessagesInMailbox>> BatchFetchEmails(List<EmailFetchParameters> emailFetchParameters, string folder, CancellationToken cancellationToken)
        {
            // Returns one entry per input mailbox, in input order, even when nothing new is found.
            // An empty input gives an empty list and sends no request.
            var messagesInMailboxes = new List<MessagesInMailbox>();
            var responseIdMappings = new Dictionary<string, string>();
            string responseId;
            var batchRequestContent = new BatchRequestContentCollection(_client);

            foreach (var emailFetch in emailFetchParameters)
            {
                messagesInMailboxes.Add(new MessagesInMailbox { EmailAddress = emailFetch.EmailAddress });

                // Create the get request information from UsersRequestBuilder using lambda
                var requestInfo = _client.Users[emailFetch.EmailAddress].MailFolders[folder].Messages.ToGetRequestInformation(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Expand = new[] {
                        allRelevantExtendedPropertiesExpandString
                    };
                    requestConfiguration.QueryParameters.Orderby = new[]
                    {
                        "lastModifiedDateTime asc"
                    };
                    // The O format writes a trailing Z only for a Utc value. A Local value gets
                    // its offset and an Unspecified value gets none, which changes how the server
                    // reads the time.
                    requestConfiguration.QueryParameters.Filter = $"lastModifiedDateTime gt {emailFetch.LastRetrievedTimestamp:O}";
                    // With a page size of 100, a mailbox with 250 new messages takes three rounds
                    // (100, 100, 50). Later rounds carry only mailboxes that returned a next link.
                    requestConfiguration.QueryParameters.Top = 100;
                });

                // Add the request to the batch request content and record the session identifier
                responseId = await batchRequestContent.AddBatchRequestStepAsync(requestInfo);
                // The map is keyed by address, so a duplicate address in the input throws
                // ArgumentException here.
                responseIdMappings.Add(emailFetch.EmailAddress, responseId);
            }

            // Execute batch fetch in a loop as long as there are responses that include 'next link'
            while (batchRequestContent.BatchRequestSteps.Count > 0)
            {
                // Each round after the first posts only the next-link steps added in the previous
                // round. The loop ends when a round adds none.
                var batchResponseContent = await _client.Batch.PostAsync(batchRequestContent, cancellationToken);
                // Create a new batch request content for the next round
                batchRequestContent = new BatchRequestContentCollection(_client);

                // Add messages to corresponding mailbox
                foreach (var emailFetch in emailFetchParameters)
                {
                    // Each mailbox has at most one outstanding step. Removing the old id first
                    // lets the next-link id take its place.
                    if (responseIdMappings.TryGetValue(emailFetch.EmailAddress, out responseId))
                    {
                        // Remove the responseId from the mapping
                        responseIdMappings.Remove(emailFetch.EmailAddress);

                        MessageCollectionResponse response;
                        try
                        {
                            // If reading this step throws, the mailbox gets no further rounds, but
                            // messages from its earlier pages stay in its list.
                            response = await batchResponseContent.GetResponseByIdAsync<MessageCollectionResponse>(responseId);
                        }
                        catch
                        {
                            // No response for this request/mailbox, skip
                            continue;
                        }

                        if (response != null)
                        {
                            // If the response contains next link, add it to the batch request content
                            if (string.IsNullOrEmpty(response.OdataNextLink) == false)
                            {
                                // The next link is used as it stands, and the expand, filter,
                                // order and page size are not set again.
                                var nextLinkRequestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                                {
                                    HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                                    URI = new Uri(response.OdataNextLink)
                                };

                                var nextLinkResponseId = await batchRequestContent.AddBatchRequestStepAsync(nextLinkRequestInfo);
                                // Add response id mapping to fetch the response in the next round
                                responseIdMappings.Add(emailFetch.EmailAddress, nextLinkResponseId);
                            }

                            // Add fetched messages to the corresponding mailbox
                            if (response?.Value != null)
                            {
                                // Pages come in ascending lastModifiedDateTime and are appended in
                                // round order, so each list runs from oldest to newest. With a
                                // duplicate address, First picks the first entry.
                                messagesInMailboxes.First(m => m.EmailAddress == emailFetch.EmailAddress).Messages.AddRange(response.Value);
                            }
                        }
                    }
                }
            }

            return messagesInMailboxes;
        }

    }
}
