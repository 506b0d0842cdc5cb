using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.InputValidators.Helpers;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Version 4.0 here must agree with the api/connectconfig/callingsipwhitelist entries in the
/// versioning list.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class CallingSipWhitelistControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly ICallingSipWhitelistApiHandlerV4 mApiHandler;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="apiHandler">CallingSipWhitelist api logic handler implementing database repository operations</param>
	public CallingSipWhitelistControllerV4(ICallingSipWhitelistApiHandlerV4 apiHandler)
	{
		mApiHandler = apiHandler;
	}


	//---- Api methods ----

	/// <summary>
	/// Get CallingSipWhitelist entries in storage.
	/// </summary>
	/// <remarks>
	/// If you have TenantId set in http header, and pass in TenantId the this api method does not require JWT Bearer token authentication.
	/// </remarks>
	/// <param name="inputData">Provide tenantId and the rest is optional</param>
	/// <returns>Returns List of matching items. If nothing was found, you get empty array.</returns>
	[HttpGet("callingsipwhitelist/get")]
	public async Task<CallingSipWhitelistGetResponseV4> CallingSipWhitelistGet([FromBody] CallingSipWhitelistGetRequestV4 inputData)
	{
		// The handler is reached only after this check returns, so storage is never read for a
		// tenant the check rejects. A null body or a null TenantId reaches the check as null.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		CallingSipWhitelistGetResponseV4 response = await mApiHandler.CallingSipWhitelistGet(inputData);

		return response;
	}

	/// <summary>
	/// Upsert (insert or update) one CallingSipWhitelist entry in storage.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">Set one or more CallingSipWhitelist entries. Minimum required is tenantId, Uri.</param>
	/// <returns>Returns result object.</returns>
	[HttpPost("callingsipwhitelist/save")]
	public async Task<CallingSipWhitelistSaveResponseV4> CallingSipWhitelistSave([FromBody] CallingSipWhitelistSaveRequestV4 inputData)
	{
		// For save the tenant sits on ItemToSave, not on the request itself. A null request and a
		// null ItemToSave both give the check a null tenant id.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.ItemToSave?.TenantId);

		CallingSipWhitelistSaveResponseV4 response = await mApiHandler.CallingSipWhitelistSave(inputData);

		return response;
	}

	/// <summary>
	/// Deletes one CallingSipWhitelist item.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">You need to set tenantId and one or more items you want to remove/delete</param>
	[HttpDelete("callingsipwhitelist/delete")]
	public async Task CallingSipWhitelistDelete([FromBody] CallingSipWhitelistDeleteRequestV4 inputData)
	{
		// Delete carries TenantId on the request itself, as get does, so the check reads it there.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		await mApiHandler.CallingSipWhitelistDelete(inputData);
	}
}
