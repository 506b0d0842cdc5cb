/*
 * Request by setting key, and the response returning that key with its stored value.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;

public class TenantSettingGetRequestV4
{
    public string? SettingKey { get; set; }
}

public class TenantSettingGetResponseV4
{
    public string? SettingKey { get; set; }
    public string? SettingValue { get; set; }
}
