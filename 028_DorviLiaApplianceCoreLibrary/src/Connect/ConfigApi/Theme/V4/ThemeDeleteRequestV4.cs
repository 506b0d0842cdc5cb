/*
 * Request model naming the tenant whose theme should be deleted.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;

public class ThemeDeleteRequestV4
{
    public string? TenantId { get; set; }
}
