/*
 * Saves one tenant setting key and value; the response echoes both and adds the base status code
 * and message.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;

public class TenantSettingSaveRequestV4
{
    public string? SettingKey { get; set; }
    public string? SettingValue { get; set; }
}

public class TenantSettingSaveResponseV4 : ConnectConfigurationResponseBaseV1
{
    public string? SettingKey { get; set; }
    public string? SettingValue { get; set; }
}
