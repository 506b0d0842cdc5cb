/*
 * Wraps a WebexAuthActivation for validation, with a FedRAMP flag that defaults to false.
 */
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models
{
    public class WebexAuthActivationPayload : PayloadBase
    {
        [ValidateObject]
        public WebexAuthActivation activationPayload { get; set; }
        public bool IsFedramp { get; set; } = false;       
    }
    
    
}
