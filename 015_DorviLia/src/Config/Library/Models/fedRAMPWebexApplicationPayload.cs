/*
 * FedRAMP Webex application request: the payload wraps a request marked with ValidateObject, whose
 * fields are length-limited by StringLength.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models;

public class fedRAMPWebexApplicationPayload : PayloadBase
{
    [ValidateObject]
    public fedRAMPWebexApplicationRequest connection { get; set; }
}

public class fedRAMPWebexApplicationRequest
{
    [StringLength(2048)]
    public string connectionName { get; set; }

    [StringLength(2048)]
    public string companyName { get; set; }

    [StringLength(2048)]
    public string contactEmail { get; set; }

    /// <summary>
    /// The token allows 16384 characters, eight times the 2048 limit of the other fields.
    /// </summary>
    [StringLength(16384)]
    public string accessToken { get; set; }
    
    [StringLength(2048)]
    public string redirectUri { get; set; }
}
