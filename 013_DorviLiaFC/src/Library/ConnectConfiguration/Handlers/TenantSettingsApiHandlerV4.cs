/*
 * Reads, saves and deletes a single tenant setting, identified by tenant id and key, through the
 * tenant settings repository. The tenant id arrives as its own parameter, separate from the
 * message. Every method first rejects a null message and a blank tenant id or key by throwing
 * ArgumentNullException. Get returns a null value when no row is found, and save echoes the stored
 * row with status OK and the message "Saved".
 */
using System.Net;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class TenantSettingsApiHandlerV4 : ITenantSettingsApiHandlerV4
{
	private readonly ITenantSettingsRepository _repository;

	public TenantSettingsApiHandlerV4(ITenantSettingsRepository repository)
	{
		_repository = repository;
	}

	public async Task<TenantSettingGetResponseV4> TenantSettingGet(string tenantId, TenantSettingGetRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, "message");
		if (string.IsNullOrWhiteSpace(tenantId))
		{
			throw new ArgumentNullException("tenantId");
		}
		if (string.IsNullOrWhiteSpace(message.SettingKey))
		{
			throw new ArgumentNullException("message.SettingKey");
		}
		// When no row comes back, row?.SettingValue gives a null value, but the requested key is
		// still echoed in the response.
		TenantSettingRow row = await _repository.GetByTenantIdAndKey(tenantId, message.SettingKey);
		return new TenantSettingGetResponseV4
		{
			SettingKey = message.SettingKey,
			SettingValue = row?.SettingValue
		};
	}

	public async Task<TenantSettingSaveResponseV4> TenantSettingSave(string tenantId, TenantSettingSaveRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, "message");
		if (string.IsNullOrWhiteSpace(tenantId))
		{
			throw new ArgumentNullException("tenantId");
		}
		if (string.IsNullOrWhiteSpace(message.SettingKey))
		{
			throw new ArgumentNullException("message.SettingKey");
		}
		// Only the key is validated. SettingValue is passed to the repository as given, including
		// null or empty values.
		TenantSettingRow row = await _repository.Save(tenantId, message.SettingKey, message.SettingValue);
		// The key and value are taken from the row the repository returns, so the reply shows what
		// was stored rather than what was sent.
		TenantSettingSaveResponseV4 response = new TenantSettingSaveResponseV4
		{
			SettingKey = row.SettingKey,
			SettingValue = row.SettingValue
		};
		((ConnectConfigurationResponseBaseV1)response).StatusCode = HttpStatusCode.OK;
		((ConnectConfigurationResponseBaseV1)response).StatusMessage = "Saved";
		return response;
	}

	public async Task TenantSettingDelete(string tenantId, TenantSettingDeleteRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, "message");
		if (string.IsNullOrWhiteSpace(tenantId))
		{
			throw new ArgumentNullException("tenantId");
		}
		if (string.IsNullOrWhiteSpace(message.SettingKey))
		{
			throw new ArgumentNullException("message.SettingKey");
		}
		// Nothing is returned; the result of the delete depends entirely on the repository.
		await _repository.Delete(tenantId, message.SettingKey);
	}
}
