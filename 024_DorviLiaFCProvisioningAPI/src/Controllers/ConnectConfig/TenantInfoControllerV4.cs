using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.InputValidators.Helpers;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Must agree with the 4.0 entry for api/connectconfig/tenantinfo/get.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class TenantInfoControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly ITenantInfoApiHandlerV4 mApiHandler;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="tenantInfoHandler">Tenant info api logic handler implementing database repository operations</param>
	public TenantInfoControllerV4(ITenantInfoApiHandlerV4 tenantInfoHandler)
	{
		mApiHandler = tenantInfoHandler;
	}


	//---- Api methods ----

	/// <summary>
	/// Get tenant information in storage.
	/// </summary>
	/// <remarks>
	/// If you have TenantId set in http header, and pass in TenantId the this api method does not require JWT Bearer token authentication.
	/// </remarks>
	/// <param name="inputData">Provide tenantId. Webclient and apikey are optional.</param>
	/// <returns>Returns null (or default) is no matching tenant was found.</returns>
	[HttpGet("tenantinfo/get")]
	public async Task<TenantInfoGetResponseV4> TenantInfoGet([FromBody] TenantInfoGetRequestV4 inputData)
	{
		// The handler is reached only after this check returns. A null body or a null TenantId
		// reaches the check as null.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		// The handler still receives the whole body, including its TenantId.
		TenantInfoGetResponseV4 response = await mApiHandler.TenantInfoGet(inputData);

		return response;
	}
}
