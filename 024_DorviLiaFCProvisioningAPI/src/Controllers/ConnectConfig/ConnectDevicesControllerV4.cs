using FluentValidation;

using Microsoft.AspNetCore.Mvc;

using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;

using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.Library.Database;


namespace DorviLia.FC.ProvisioningAPI.Controllers.ConnectConfig;

/// <summary>
/// Must agree with the 4.0 entry for api/connectconfig/devices/save.
/// </summary>
[ApiVersion("4.0")]                                     //Defines this controller's methods, all in major version '4' .., not minor (4.x) and patch version (4.x.x)
[Produces("application/json")]
[Route("api/connectconfig")]							//Prefix on all endpoints in this controller
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class ConnectDevicesControllerV4 : ControllerBase
{
	//---- Declarations and constructor ----

	private readonly IConnectDevicesRepository mRepository;															// repository is Database encapsulated object to isolate sql response
	private readonly IValidator<ConnectDevicesSaveRequestV4> mSaveValidator;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="repository">Database Repository for this method type.</param>
	/// <param name="saveValidator">Input validation for upsert/save method.</param>
	public ConnectDevicesControllerV4(IConnectDevicesRepository repository,
										IValidator<ConnectDevicesSaveRequestV4> saveValidator)
	{
		mRepository = repository;
		mSaveValidator = saveValidator;
	}


	//---- Api methods ----

	/// <summary>
	/// Upsert deployment data for one or more connect devices. This only handles db storage. If an update was performed with Android, activation needs to be performed after. Calling this api with empty connect device list, will remove all connectdevices for that tenant in database.
	/// </summary>
	/// <remarks>
	/// JWT Bearer token authentication is required when calling this method.
	/// TenantId in input is completly ignored, since this w.m. takes it out of the provided token. tenantId needs to be the first field in the JWT token payload.
	/// </remarks>
	/// <param name="inputData">API input data.</param>
	/// <returns>Number of items saved.</returns>
	[HttpPost("devices/save")]
	public async Task<int> ConnectDevicesSave([FromBody] ConnectDevicesSaveRequestV4 inputData)
	{
		// ThrowOnFailures makes ValidateAsync throw a ValidationException on invalid input. The
		// result is otherwise discarded, so without it invalid input would go straight to the
		// repository.
		await mSaveValidator.ValidateAsync(inputData,
			options =>
			{
				options.ThrowOnFailures();
			});

		// Here inputData is valid

		string tenantId = HttpContext.Items["TenantId"]?.ToString();

		// The tenant comes from HttpContext.Items, never from the body, and a missing item gives
		// null. A null device list is saved as an empty list, which the summary says clears all of
		// the tenant's devices.
		int numberOfItemsSaved = await mRepository.UpsertForTenant(tenantId, inputData.ConnectDevices ?? new List<ConnectDevice>());

		return numberOfItemsSaved;
	}
}
