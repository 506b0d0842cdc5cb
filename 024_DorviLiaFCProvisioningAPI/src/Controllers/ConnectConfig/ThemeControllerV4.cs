using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.InputValidators.Helpers;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Version 4.0 here must agree with the api/connectconfig/theme entries in the versioning list.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class ThemeControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly IThemeApiHandlerV4 mApiHandler;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="themeHandler">Theme api logic handler implementing database repository operations</param>
	public ThemeControllerV4(IThemeApiHandlerV4 themeHandler)
	{
		mApiHandler = themeHandler;
	}


	//---- Api methods ----

	/// <summary>
	/// Gets Theme entries in storage.
	/// </summary>
	/// <remarks>
	/// If you have TenantId set in http header, and pass in TenantId the this api method does not require JWT Bearer token authentication.
	/// </remarks>
	/// <param name="inputData">Select TenantId.</param>
	/// <returns>Returns null (or default) if no matching theme was found.</returns>
	[HttpGet("theme/get")]
	public async Task<ThemeGetResponseV4> ThemeGet([FromBody] ThemeGetRequestV4 inputData)
	{
		// The handler is reached only after this check returns. A null body or a null TenantId
		// reaches the check as null.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		ThemeGetResponseV4 response = await mApiHandler.ThemeGet(inputData);

		return response;
	}

	/// <summary>
	/// Upserts Theme entry in storage.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">Set entries. Minimum required is TenantId and ThemeId.</param>
	[HttpPost("theme/save")]
	public async Task ThemeSave([FromBody] ThemeSaveRequestV4 inputData)
	{
		// Unlike whitelist and SIP domain save, theme save carries TenantId on the request itself,
		// so the check reads it there.
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		await mApiHandler.ThemeSave(inputData);
	}

	/// <summary>
	/// Repeats the controller's 4.0, which matches the theme/delete entry in the versioning list.
	/// </summary>
	[ApiVersion("4.0")]					//Theme Version 4.0
	/// <summary>
	/// Deletes one Theme item.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// </remarks>
	/// <param name="inputData">Input parameters.</param>
	[HttpDelete("theme/delete")]
	public async Task ThemeDelete([FromBody] ThemeDeleteRequestV4 inputData)
	{
		ValidationHelper.EnsureTenantIdInInputDataIsSameAsInToken(HttpContext, inputData?.TenantId);

		await mApiHandler.ThemeDelete(inputData);
	}
}
