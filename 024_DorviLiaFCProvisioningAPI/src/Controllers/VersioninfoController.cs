/*
 * Serves a fixed, hand-kept table of web method routes with their recommended API version numbers.
 * Some entries are flagged as deprecated, with a description that names a replacement route. The
 * table is one static list built once and shared by every request and every controller instance.
 * GetRecommendedVersions answers both GET and POST on api/versioning/getrecommended and returns
 * that list as it stands. Nothing builds the table from the actual controller routes, so adding,
 * renaming or re-versioning an endpoint needs a matching edit here.
 */
using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

/// <summary>
/// The table lists "api/versioning/getrecommended" as version "1.0", so it matches this attribute;
/// a change to one should be mirrored in the other.
/// </summary>
[ApiVersion("1.0")]					//Defines this controller's methods, all in major version '1' .., not minor (2.3) and patch version (2.3.1)
[Produces("application/json")]
[Route("api/versioning")]
[ApiController]
[ServiceFilter(typeof(CustomAttributes.AuthorizeTenantIdAttribute))]
public class VersioninfoController : ControllerBase
{
	/// <summary>
	/// Used only in the catch block of GetRecommendedVersions.
	/// </summary>
	private readonly ILogger<VersioninfoController> mLogger;

	/// <summary>
	/// Built once per process when the type is first used. readonly only stops the field from being
	/// reassigned; the list itself can still be changed. Entries that don't set IsDeprecated keep
	/// its default value. Each connectconfig entry is the controllers' "api/connectconfig" route
	/// prefix joined to their action route; for example, "api/connectconfig" plus "theme/delete"
	/// gives "api/connectconfig/theme/delete" at version "4.0".
	/// </summary>
	private static readonly List<ApiVersionInfo> _versionInfos = new()
	{
		new ApiVersionInfo { WebMethod = "api/heartbeat/heartbeat",				Versionnumber = "2.0" },
		new ApiVersionInfo { WebMethod = "api/lobby/active",					Versionnumber = "1.0",	IsDeprecated = true,	Description = "Please use 'api/lobby/recentlyStartedCalls' version '2.0' instead." },
		new ApiVersionInfo { WebMethod = "api/lobby/recentlyStartedCalls",		Versionnumber = "3.0" },
		new ApiVersionInfo { WebMethod = "api/provisioning/auth/gettoken",		Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/new",		Versionnumber = "2.1",	IsDeprecated = true,	Description = "Please use 'api/provisioning/gateways/save' or 'api/provisioning/gateways/bulksave' version '3.0' instead." },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/update",	Versionnumber = "2.0",	IsDeprecated = true,	Description = "Please use 'api/provisioning/gateways/save' or 'api/provisioning/gateways/bulksave' version '3.0' instead." },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/save",		Versionnumber = "3.0",	Description = "Creates a gateway (insert+update) for a specific call/meeting for one endpoint/room. Returns among other a EndpointDialUri that the room/endpoint should use when joining this specific call/meeting. If updating/changing a gateway (start/end times typically), send in GatewayId you got back on earlier save for that call/meeting + room/endpoint." },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/bulksave",	Versionnumber = "1.0",	Description = "Create/update up to 100 gateways in one single call. Set BulkItemId on each gateway item in the input to be able to identify each item in the output/response. It is not necessary to BulkItemId, since first item in, will be first item in output. and so forth." },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/delete",	Versionnumber = "3.0",	Description = "Removes a previously saved gateway." },
		new ApiVersionInfo { WebMethod = "api/provisioning/gateways/status",	Versionnumber = "2.0" },
		new ApiVersionInfo { WebMethod = "api/versioning/getrecommended",		Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "cdrs/get",							Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/lobbycerts/save",					Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/lobbycerts/get",					Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/lobbycerts/getall",				Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/lobbycerts/delete",				Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/lobbycerts/update",				Versionnumber = "1.0" },
		new ApiVersionInfo { WebMethod = "api/devicecerts/save",				Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/devicecerts/get",					Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/devicecerts/getall",				Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/devicecerts/delete",				Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/devicecerts/update",				Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/devices/save",					Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/tenantinfo/get",				Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/tenantsettings/get",			Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/tenantsettings/delete",			Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/tenantsettings/save",			Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/theme/get",						Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/theme/save",					Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/theme/delete",					Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/callingsipwhitelist/get",		Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/callingsipwhitelist/save",		Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/callingsipwhitelist/delete",	Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/customersipdomain/get",			Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/customersipdomain/save",		Versionnumber = "4.0" },
		new ApiVersionInfo { WebMethod = "api/connectconfig/customersipdomain/delete",		Versionnumber = "4.0" },
	};

	/// <summary>
	/// The logger comes from dependency injection.
	/// </summary>
	public VersioninfoController(ILogger<VersioninfoController> logger)
	{
		mLogger = logger;
	}

	/// <summary>
	/// Returns all webmethods and their current/recommended version.
	/// </summary>
	/// <returns>List of webmethods and their version numbers.</returns>
	[HttpGet("getrecommended")]     // Identifies full stabile route:  [GET]   /api/versioning/getrecommended
	[HttpPost("getrecommended")]	// Identifies full stabile route:  [POST]   /api/versioning/getrecommended
	public List<ApiVersionInfo> GetRecommendedVersions()
	{
		// If an exception is caught, it is logged together with its message, and control falls
		// through to the final return.
		try
		{
			// Returns the shared static instance, not a copy. Any code that changes the returned
			// list changes what every later request sees.
			return _versionInfos;
		}
		catch (Exception ex)
		{
			// The message names the failing operation so that this entry can be told apart in the
			// log.
			mLogger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to return last version info for all web methods.");
		}

		// Reached only after the catch block has run. default for a List is null, so in that case
		// the caller gets a null result instead of the table.
		return default;
	}
}
