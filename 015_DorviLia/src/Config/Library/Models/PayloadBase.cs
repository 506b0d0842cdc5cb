/*
 * Base for request payloads that may carry an optional proxy block, which derived payloads
 * inherit.
 */
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models
{
    public class PayloadBase
    {
        [ValidateObject]
        public ProxyServerDetails ProxyServerDetails { get; set; }
        
    }
}
