/*
 * One web method version entry from CONNECT; ConnectApiVersionsCacher matches WebMethod and
 * Versionnumber exactly and skips deprecated entries.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;

[System.Diagnostics.DebuggerDisplay("{Versionnumber} - {WebMethod} - IsDeprecated = {IsDeprecated}")]
public class ApiVersionInfo
{
    public string? WebMethod { get; set; }
    public string? Versionnumber { get; set; }
    public string? Description { get; set; }
    public bool IsDeprecated { get; set; }
}
