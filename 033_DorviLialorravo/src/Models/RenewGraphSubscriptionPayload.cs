/*
 * Body for renewing a Graph subscription; its single property serializes under the name
 * expirationDateTime, as written.
 */
using Newtonsoft.Json;

namespace DorviLia.lorravo.Models
{
    public class RenewGraphSubscriptionPayload
    {
        public string expirationDateTime { get; set; }

        public RenewGraphSubscriptionPayload(string expirationDateTime)
        {
            this.expirationDateTime = expirationDateTime;
        }
       
    }
}
