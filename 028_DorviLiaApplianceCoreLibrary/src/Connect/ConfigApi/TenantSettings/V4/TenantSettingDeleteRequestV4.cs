/*
 * Request model naming the tenant setting to delete by its key.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;

public class TenantSettingDeleteRequestV4
{
    public string? SettingKey { get; set; }
}
