/*
 * Exposes tenant-scoped HTTP endpoints to save, read, list, delete and update PKCS#12 device
 * certificates held by IDeviceCertsRepository. Each request body is first checked by its
 * FluentValidation validator, which throws on failure so nothing further runs. Certificate data is
 * test-loaded with CertificateLoader before it is written, so only blobs that load with their
 * decrypted password reach the repository, and the password is stored through
 * EncryptionHelper.tryEncrypt. The caller's tenant id is read from HttpContext.Items: new records
 * are stamped with it, and get, delete and update refuse records whose stored tenant id differs.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.Library.Database;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

/// <summary>
/// Controller for device certificates operations
/// </summary>
[ApiVersion("4.0")]
[Route("api/devicecerts")]
[Produces("application/json")]
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class DeviceCertsControllerV4 : ControllerBase
{
    private readonly IDeviceCertsRepository _deviceCertsRepository;
    /// <summary>
    /// Parses a PKCS#12 blob with its password; it serves as a gate before writes and as the source
    /// of the subject, issuer, validity and chain details on read.
    /// </summary>
    private readonly CertificateLoader _certificateLoader;
    private readonly IValidator<DeviceCertSaveRequestV4> _saveValidator;
    private readonly IValidator<DeviceCertGetRequestV4> _getValidator;
    private readonly IValidator<DeviceCertDeleteRequestV4> _deleteValidator;
    private readonly IValidator<DeviceCertUpdateRequestV4> _updateDeviceUriValidator;
    private readonly ILogger<DeviceCertsControllerV4> _logger;

    public DeviceCertsControllerV4(
        IDeviceCertsRepository deviceCertsRepository,
        CertificateLoader certificateLoader,
        IValidator<DeviceCertSaveRequestV4> saveValidator,
        IValidator<DeviceCertGetRequestV4> getValidator,
        IValidator<DeviceCertDeleteRequestV4> deleteValidator,
        IValidator<DeviceCertUpdateRequestV4> updateDeviceUriValidator,
        ILogger<DeviceCertsControllerV4> logger)
    {
        _deviceCertsRepository = deviceCertsRepository;
        _certificateLoader = certificateLoader;
        _saveValidator = saveValidator;
        _getValidator = getValidator;
        _deleteValidator = deleteValidator;
        _updateDeviceUriValidator = updateDeviceUriValidator;
        _logger = logger;
    }

    /// <summary>
    /// API for saving a device cert.
    /// </summary>
    /// <param name="inputData">Required body parameters:
    /// string DeviceUri, string Certificate, string CertificatePassword, CertificateCloudEnvironment</param>
    /// <returns>JSON of: string CertificateId</returns>
    [HttpPost("save")]
    public async Task<DeviceCertSaveResponseV4> SaveCert([FromBody] DeviceCertSaveRequestV4 inputData)
    {
        // ThrowOnFailures makes a failed check throw a ValidationException, so an invalid body
        // never reaches the certificate check or the repository.
        await _saveValidator.ValidateAsync(inputData, options =>
        {
            options.ThrowOnFailures();
        });

        // Validate whether the cert data is valid
        try
        {
            // The result is discarded; the call only proves that the blob loads with the decrypted
            // password, since any exception here rejects the save.
            _certificateLoader.LoadAndValidatePkcs12Cert(inputData.Certificate, EncryptionHelper.tryDecrypt(inputData.CertificatePassword));
        }
        catch (Exception ex)
        {
            var message = $"Failed to validate device certificate for '{inputData.DeviceUri}'. {ex.Message}";
            _logger.JalviviaError(ex, message);
            // Loader failures are rethrown as an ArgumentException carrying the device URI and the
            // original message; the inner exception is logged but not attached.
            throw new ArgumentException(message);
        }

        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        // The certificate blob is stored as received and the password via tryEncrypt; the
        // repository returns the new record's id.
        var certificateId = await _deviceCertsRepository.Insert(
            inputData.DeviceUri,
            tenantId!,
            inputData.Certificate,
            EncryptionHelper.tryEncrypt(inputData.CertificatePassword),
            inputData.CertificateCloudEnvironment
        );

        var response = new DeviceCertSaveResponseV4
        {
            CertificateId = certificateId
        };

        return response;
    }

    /// <summary>
    /// API for getting a device cert.
    /// </summary>
    /// <param name="inputData">Required body parameters:
    /// string CertificateId</param>
    /// <returns>JSON of: Subject, UserPrincipalName, Issuer, ValidFrom, ValidTo, CertificateChain</returns>
    [HttpGet("get")]
    public async Task<DeviceCertGetResponseV4> GetCert([FromBody] DeviceCertGetRequestV4 inputData)
    {
        await _getValidator.ValidateAsync(inputData, options =>
        {
            options.ThrowOnFailures();
        });

        // The lookup is by id alone, so the tenant check below is what keeps other tenants'
        // certificates out of reach.
        var deviceCert = await _deviceCertsRepository.GetByCertificateId(inputData.CertificateId);

        if (deviceCert == null)
        {
            throw new FileNotFoundException();
        }

        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        // Ordinal string comparison; a request with no tenant id (null) never matches a stored
        // tenant id that is set.
        if (tenantId != deviceCert.TenantId)
        {
            throw new UnauthorizedAccessException();
        }

        // The stored password is decrypted before loading; unlike SaveCert, a load failure here is
        // not wrapped and propagates as thrown.
        var certInfo = _certificateLoader.LoadAndValidatePkcs12Cert(deviceCert.Certificate, EncryptionHelper.tryDecrypt(deviceCert.CertificatePassword));

        // Only descriptive fields are returned; the chain is reduced to subject and issuer per
        // certificate, and neither the blob nor the password is included.
        var response = new DeviceCertGetResponseV4
        {
            Subject = certInfo.Subject,
            UserPrincipalName = certInfo.UserPrincipalName,
            Issuer = certInfo.Issuer,
            ValidFrom = certInfo.ValidFrom,
            ValidTo = certInfo.ValidTo,
            CertificateChain = certInfo.CertificateChain.Select(x => new DeviceCertGetResponseV4.CertificateInfo
            {
                Subject = x.Subject,
                Issuer = x.Issuer
            }).ToList(),
        };

        return response;
    }

    /// <summary>
    /// API for getting all device certs for the tenant.
    /// </summary>
    /// <returns>JSON of: multiple CertificateId, DeviceUri, Certificate, CertificatePassword and CertificateCloudEnvironment</returns>
    [HttpGet("getall")]
    public async Task<DeviceCertGetAllResponseV4> GetAllCerts()
    {
        // No validator or ownership check runs here because the query itself is filtered by the
        // caller's tenant id.
        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        var allCerts = await _deviceCertsRepository.GetAllByTenantId(tenantId);

        var response = new DeviceCertGetAllResponseV4();
        // Each record is mapped field for field, so the raw certificate and the password value
        // exactly as stored are returned.
        response.AddRange(allCerts.Select(deviceCert => new DeviceCertGetRawResponseV4
        {
            CertificateId = deviceCert.Id,
            DeviceUri = deviceCert.DeviceUri,
            Certificate = deviceCert.Certificate,
            CertificatePassword = deviceCert.CertificatePassword,
            CertificateCloudEnvironment = deviceCert.CertificateCloudEnvironment,
        }));

        return response;
    }

    /// <summary>
    /// Uses the same validation, existence and tenant checks as GetCert; the ?? throw form folds
    /// the null check into the lookup.
    /// </summary>
    [HttpDelete("delete")]
    public async Task DeleteCert([FromBody] DeviceCertDeleteRequestV4 inputData)
    {
        await _deleteValidator.ValidateAsync(inputData, options =>
        {
            options.ThrowOnFailures();
        });

        var deviceCert = await _deviceCertsRepository.GetByCertificateId(inputData.CertificateId) ?? throw new FileNotFoundException();

        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        if (tenantId != deviceCert.TenantId)
        {
            throw new UnauthorizedAccessException();
        }

        await _deviceCertsRepository.Delete(inputData.CertificateId);
    }

    /// <summary>
    /// Replaces device URI, certificate, password and cloud environment of an existing record; the
    /// tenant stamp set at save is not part of the update.
    /// </summary>
    [HttpPut("update")]
    public async Task UpdateCert([FromBody] DeviceCertUpdateRequestV4 inputData)
    {
        await _updateDeviceUriValidator.ValidateAsync(inputData, options =>
        {
            options.ThrowOnFailures();
        });

        var deviceCert = await _deviceCertsRepository.GetByCertificateId(inputData.CertificateId) ?? throw new FileNotFoundException();

        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        if (tenantId != deviceCert.TenantId)
        {
            throw new UnauthorizedAccessException();
        }

        // Validate whether the cert data is valid
        try
        {
            // Ownership is checked before this test load, so another tenant's id is rejected as
            // unauthorized whatever the payload, and a blob that fails to load stops the update
            // before anything is written.
            _certificateLoader.LoadAndValidatePkcs12Cert(inputData.Certificate, EncryptionHelper.tryDecrypt(inputData.CertificatePassword));
        }
        catch (Exception ex)
        {
            var message = $"Failed to validate device certificate for '{inputData.DeviceUri}'. {ex.Message}";
            _logger.JalviviaError(ex, message);
            throw new ArgumentException(message);
        }

        try
        {
            // Repository failures are also logged and rethrown as ArgumentException with the
            // device URI and the original message.
            await _deviceCertsRepository.Update(
                inputData.CertificateId,
                inputData.DeviceUri,
                inputData.Certificate,
                EncryptionHelper.tryEncrypt(inputData.CertificatePassword),
                inputData.CertificateCloudEnvironment
            );
        }
        catch (Exception ex)
        {
            var message = $"Failed to validate device certificate for '{inputData.DeviceUri}'. {ex.Message}";
            _logger.JalviviaError(ex, message);
            throw new ArgumentException(message);
        }
    }
}
