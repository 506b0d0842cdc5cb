/*
 * Payload for testing one endpoint; each text field has a 2048-character StringLength limit when
 * validated, while EndpointType is a plain int.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models;

public class EndpointConnectionTest : PayloadBase
{
    [StringLength(2048)]
    public string uniqueid { get; set; }

    [StringLength(2048)]
    public string ip { get; set; }

    [StringLength(2048)]
    public string username { get; set; }

    [StringLength(2048)]
    public string password { get; set; }

    public int EndpointType { get; set; }
}
