/*
 * Shapes of a Graph change notification: a batch under Value, each entry naming its subscription,
 * change type, resource and the ID of the changed item.
 */
using System.Collections.Generic;

namespace DorviLia.lorravo.Models.Graph
{
    public class GraphCDRevent
    {
        /// <summary>
        /// Starts as an empty list, so a new instance can be enumerated without a null check.
        /// </summary>
        public List<Valuev> Value { get; set; } = new List<Valuev>();
    }

    public class Valuev
    {
        public string SubscriptionId { get; set; }
        public string ClientState { get; set; }
        public string ChangeType { get; set; }
        public string Resource { get; set; }
        public string SubscriptionExpirationDateTime { get; set; }
        public ResourceData ResourceData { get; set; }
        public string TenantId { get; set; }

    }

    public class ResourceData
    {
        public string OdataType { get; set; }
        public string ODataId { get; set; }
        public string Id { get; set; }

    }
}
