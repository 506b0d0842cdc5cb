/*
 * Gateway connection test input; Id, Url, ClientSecret and TenantId each carry a 2048-character
 * StringLength limit.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models;

public class GatewayConnectionTestModel : PayloadBase
{
    [StringLength(2048)]
    public string Id { get; set; }

    [StringLength(2048)]
    public string Url { get; set; }

    [StringLength(2048)]
    public string ClientSecret { get; set; }

    [StringLength(2048)]
    public string TenantId { get; set; }
}
