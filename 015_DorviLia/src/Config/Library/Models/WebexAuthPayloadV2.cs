/*
 * Wraps a connection name, id, access token and organisation id. The connection has no
 * ValidateObject marker and no length limits.
 */
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models
{
    public class WebexAuthPayloadV2 : PayloadBase
    {        
        public WebexAuthV2 connection { get; set; }
    }

    public class WebexAuthV2
    {
        public string connectionName { get; set; }
        public string connectionId { get; set; }
        public string accessToken { get; set; }
        public string organisationId { get; set; }
    }
    
    
}
