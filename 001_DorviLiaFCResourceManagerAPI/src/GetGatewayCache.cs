/*
 * Holds gateway responses in a concurrent dictionary keyed by original message id, and drops those
 * older than a given number of minutes.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace DorviLia.FC.ResourceManagerAPI;

public class GetGatewayCache
{
    public void RemoveOldResponses(int minutesToKeepResponse)
    {
        // Loops over a copy of the keys, and TryGetValue skips entries that another thread removed
        // meanwhile.
        var messageIdsList = MessageIdToGetGatewayResponse.Keys.ToList();
        foreach (var itemMessageId in messageIdsList)
        {
            if (MessageIdToGetGatewayResponse.TryGetValue(itemMessageId, out GetGatewayResponse getGatewayResponse))
            {
                // E.g. with 5 minutes, a response created 6 minutes ago is removed.
                if (getGatewayResponse.ResponseCreatedAt.AddMinutes(minutesToKeepResponse) < DateTime.UtcNow)
                {
                    // should not keep this anymore. Get rid of it.
                    MessageIdToGetGatewayResponse.TryRemove(itemMessageId, out _);
                }
            }
        }
    }

    public ConcurrentDictionary<string, GetGatewayResponse> MessageIdToGetGatewayResponse = [];
}
