/*
 * Version 4 tenant settings get, save and delete. Unlike the other V4 handlers here, each call
 * takes the tenant id separately from the message.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ITenantSettingsApiHandlerV4
{
    Task<TenantSettingGetResponseV4> TenantSettingGet(string tenantId, TenantSettingGetRequestV4 message);
    Task<TenantSettingSaveResponseV4> TenantSettingSave(string tenantId, TenantSettingSaveRequestV4 message);
    Task TenantSettingDelete(string tenantId, TenantSettingDeleteRequestV4 message);
}
