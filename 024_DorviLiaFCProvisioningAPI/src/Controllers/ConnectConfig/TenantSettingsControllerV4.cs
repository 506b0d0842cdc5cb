using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Version 4.0 here must agree with the api/connectconfig/tenantsettings entries in the versioning
/// list.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class TenantSettingsControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly ITenantSettingsApiHandlerV4 mApiHandler;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="apiHandler">Settings api logic handler implementing database repository operations</param>
	public TenantSettingsControllerV4(ITenantSettingsApiHandlerV4 apiHandler)
	{
		mApiHandler = apiHandler;
	}


	//---- Api methods ----

	/// <summary>
	/// Get tenant settings in storage.
	/// </summary>
	/// <remarks>
	/// If you have TenantId set in http header, and pass in TenantId the this api method does not require JWT Bearer token authentication.
	/// </remarks>
	/// <param name="inputData">Provide tenantId and the rest is optional</param>
	/// <returns>Returns List of matching items. If nothing was found, you get empty array.</returns>
	[HttpGet("tenantsettings/get")]
	public async Task<TenantSettingGetResponseV4> TenantSettingGet([FromBody] TenantSettingGetRequestV4 inputData)
	{
		// Unlike the other connectconfig controllers, this one makes no body-versus-token tenant
		// check. A null body throws ArgumentNullException here, before the token tenant is read.
		ArgumentNullException.ThrowIfNull(inputData, nameof(inputData));

		// The tenant id from HttpContext.Items goes to the handler as its own argument beside the
		// body. A missing item gives null.
		string tenantIdFromToken = HttpContext.Items["TenantId"]?.ToString();

		TenantSettingGetResponseV4 response = await mApiHandler.TenantSettingGet(tenantIdFromToken, inputData);

		return response;
	}

	/// <summary>
	/// Upsert (insert or update) one tenant setting name-value pair in storage.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">Set one or more tenant settings entries. Minimum required is tenantId, Name and Value.</param>
	/// <returns>Result object.</returns>
	[HttpPost("tenantsettings/save")]
	public async Task<TenantSettingSaveResponseV4> TenantSettingSave([FromBody] TenantSettingSaveRequestV4 inputData)
	{
		// Same null guard as get, placed before the token tenant is read.
		ArgumentNullException.ThrowIfNull(inputData, nameof(inputData));

		string tenantIdFromToken = HttpContext.Items["TenantId"]?.ToString();

		TenantSettingSaveResponseV4 response = await mApiHandler.TenantSettingSave(tenantIdFromToken, inputData);

		return response;
	}

	/// <summary>
	/// Deletes one tenant setting name-value pair.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">You need to set tenantId and one or more items you want to remove/delete</param>
	[HttpDelete("tenantsettings/delete")]
	public async Task TenantSettingDelete([FromBody] TenantSettingDeleteRequestV4 inputData)
	{
		ArgumentNullException.ThrowIfNull(inputData, nameof(inputData));

		// Delete also takes the tenant from the token and not from the body.
		string tenantIdFromToken = HttpContext.Items["TenantId"]?.ToString();

		await mApiHandler.TenantSettingDelete(tenantIdFromToken, inputData);
	}
}
