/*
 * Makes sure a Graph calendar event's body carries the token capsule for a given URI. It fetches
 * the event through the injected retry policy and asks PolycomIntegrationManager whether the body
 * already matches the URI. When it does not, it strips the existing token, appends a freshly
 * encoded capsule after two line breaks and patches only the body back, keeping its content type.
 * Events with no body are left alone. Any exception is logged and swallowed, so callers never see
 * a failure.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Polly;
using Polly.Retry;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library
{
    public class GraphPolycomTokenUpdater : IGraphPolycomTokenUpdater
    {
        private GraphServiceClient GraphApi;
        /// <summary>
        /// Supplied by the caller and used for both the read and the patch; its retry count and
        /// delays are set outside this class.
        /// </summary>
        private AsyncRetryPolicy retryPolicy;
        private ILogger<GraphPolycomTokenUpdater> _logger;

        public GraphPolycomTokenUpdater(GraphServiceClient client, AsyncRetryPolicy retryPolicy, ILogger<GraphPolycomTokenUpdater> logger)
        {
            GraphApi = client;
            this.retryPolicy = retryPolicy;
            _logger = logger;
        }

        public async Task CheckAndUpdateBodyWithPolycomToken(string alias, string uniqueId, string uri)
        {
            try
            {
                Event meeting = await retryPolicy.ExecuteAsync(async () =>
                {
                    return await GraphApi.Users[alias].Events[uniqueId].GetAsync();
                });

                string body = meeting.Body?.Content;

                if (body != null)
                {
                    var result = PolycomIntegrationManager.verifyBody(body, uri);
                    if (!result)
                    {
                        var bodyString = PolycomOBTPEndpointManager.RemoveToken(body);

                        bodyString = bodyString + "\r\n\r\n" + PolycomIntegrationManager.addTokenCapsule(PolycomIntegrationManager.encodeToken(uri));

                        // The patch carries only the body, so other event fields are not changed.
                        var eventPatch = new Event
                        {
                            Body = new ItemBody()
                            {
                                Content = bodyString,
                                ContentType = meeting.Body.ContentType
                            }
                        };

                        await retryPolicy.ExecuteAsync(async () =>
                        {
                            return await GraphApi.Users[alias].Events[uniqueId]
                                .PatchAsync(eventPatch);
                        });

                        _logger.JalviviaInformation("Meeting body updated with Polycom Meeting Token");
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so a failed fetch or patch shows up only in the log.
                _logger.JalviviaError(ex);
            }
        }
    }
}
