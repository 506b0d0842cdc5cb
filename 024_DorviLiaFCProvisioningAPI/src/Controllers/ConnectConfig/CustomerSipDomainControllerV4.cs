using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.InputValidators.Helpers;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Version 4.0 here must agree with the api/connectconfig/customersipdomain entries in the
/// versioning list.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class CustomerSipDomainControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly ICustomerSipDomainApiHandlerV4 mApiHandler;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="configApiHandler">CustomerSipDomain api logic handler implementing database repository operations</param>
	public CustomerSipDomainControllerV4(ICustomerSipDomainApiHandlerV4 configApiHandler)
	{
		mApiHandler = configApiHandler;
	}


	//---- Api methods ----

	/// <summary>
	/// Get CustomerSipDomain entries in storage.
	/// </summary>
	/// <remarks>
	/// If you have TenantId set in http header, and pass in TenantId the this api method does not require JWT Bearer token authentication.
	/// </remarks>
	/// <param name="inputData">Provide tenantId and the rest is optional</param>
	/// <returns>Returns List of matching items. If there are no customer sip domain, you get back empty array.</returns>
	[HttpGet("customersipdomain/get")]
	public async Task<CustomerSipDomainGetResponseV4> CustomerSipDomainGet([FromBody] CustomerSipDomainGetRequestV4 inputData)
	{
		// The handler is reached only after this check returns, so storage is never read for a
		// tenant the check rejects. A null body or a null TenantId reaches the check as null.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		CustomerSipDomainGetResponseV4 response = await mApiHandler.CustomerSipDomainGet(inputData);

		return response;
	}

	/// <summary>
	/// Upsert (insert or update) one CustomerSipDomain entry in storage.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">Set one or more CustomerSipDomain entries. Minimum required is tenantId, Domain.</param>
	/// <returns>Result object.</returns>
	[HttpPost("customersipdomain/save")]
	public async Task<CustomerSipDomainSaveResponseV4> CustomerSipDomainSave([FromBody] CustomerSipDomainSaveRequestV4 inputData)
	{
		// For save the tenant sits on ItemToSave, not on the request itself. A null request and a
		// null ItemToSave both give the check a null tenant id.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.ItemToSave?.TenantId);

		CustomerSipDomainSaveResponseV4 response = await mApiHandler.CustomerSipDomainSave(inputData);

		return response;
	}

	/// <summary>
	/// Deletes one CustomerSipDomain item.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">You need to set tenantId and one or more items you want to remove/delete. Minimum required is tenantId, ReferenceId.</param>
	[HttpDelete("customersipdomain/delete")]
	public async Task CustomerSipDomainDelete([FromBody] CustomerSipDomainDeleteRequestV4 inputData)
	{
		// Delete carries TenantId on the request itself, as get does, so the check reads it there.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		await mApiHandler.CustomerSipDomainDelete(inputData);
	}
}
