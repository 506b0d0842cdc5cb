/*
 * Exposes tenant-scoped HTTP endpoints that store, read, list, delete and replace lobby
 * certificates kept by ILobbyCertsRepository. Each endpoint with a request body first runs its
 * FluentValidation validator with ThrowOnFailures, so a bad body stops before any repository call.
 * The tenant id is read from HttpContext.Items["TenantId"]. Single-record reads, deletes and
 * updates compare it with the stored record's TenantId before going further. Save and update check
 * the PKCS#12 blob against its password with CertificateLoader before writing, and store the
 * password run through EncryptionHelper.tryEncrypt.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

/// <summary>
/// Every action runs behind the AuthorizeTenantIdAttribute service filter, which ServiceFilter
/// resolves from the DI container.
/// </summary>
[Route("api/lobbycerts")]
[ApiVersion("1.0")]
[Produces("application/json")]
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class LobbyCertsControllerV1 : ControllerBase
{
    private readonly ILobbyCertsRepository _lobbyCertsRepository;
    private readonly CertificateLoader _certificateLoader;
    private readonly IValidator<LobbyCertSaveRequestV1> _saveValidator;
    private readonly IValidator<LobbyCertGetRequestV1> _getValidator;
    private readonly IValidator<LobbyCertDeleteRequestV1> _deleteValidator;
    private readonly IValidator<LobbyCertUpdateRequestV1> _updateValidator;
    private readonly ILogger<LobbyCertsControllerV1> _logger;


    public LobbyCertsControllerV1(
        ILobbyCertsRepository lobbyCertsRepository,
        CertificateLoader certificateLoader,
        IValidator<LobbyCertSaveRequestV1> saveValidator,
        IValidator<LobbyCertGetRequestV1> getValidator,
        IValidator<LobbyCertDeleteRequestV1> deleteValidator,
        IValidator<LobbyCertUpdateRequestV1> updateValidator,
        ILogger<LobbyCertsControllerV1> logger)
    {
        _lobbyCertsRepository = lobbyCertsRepository;
        _certificateLoader = certificateLoader;
        _saveValidator = saveValidator;
        _getValidator = getValidator;
        _deleteValidator = deleteValidator;
        _updateValidator = updateValidator;
        _logger = logger;
    }


    [HttpPost("save")]
    public async Task<LobbyCertSaveResponseV1> SaveCert([FromBody] LobbyCertSaveRequestV1 inputData)
    {
        // ThrowOnFailures makes ValidateAsync throw a ValidationException on any rule failure, so
        // an invalid body never reaches the certificate check or the repository.
        await _saveValidator.ValidateAsync(inputData, options => options.ThrowOnFailures());

        string tenantId = HttpContext.Items["TenantId"]?.ToString();

        try
        {
            // tryDecrypt is applied to the password only for this check; the value written below
            // is the request password run through tryEncrypt instead.
            _certificateLoader.ValidatePkcs12Cert(inputData.Certificate, EncryptionHelper.tryDecrypt(inputData.CertificatePassword));
        }
        catch (Exception ex)
        {
            string message = "Failed to validate lobby certificate, " + ex.Message;
            _logger.JalviviaError(ex, message);
            // A loader failure of any exception type becomes an ArgumentException carrying the
            // loader's message, after the original exception is logged with it.
            throw new ArgumentException(message);
        }

        // Insert returns the new record's id as a string, and that id is the only field the
        // response carries.
        string id = await _lobbyCertsRepository.Insert(
            tenantId,
            inputData.Certificate,
            EncryptionHelper.tryEncrypt(inputData.CertificatePassword),
            inputData.CertificateCloudEnvironment);

        return new LobbyCertSaveResponseV1 { LobbyCertificateId = id };
    }


    [HttpGet("get")]
    public async Task<LobbyCertGetResponseV1> GetCert([FromBody] LobbyCertGetRequestV1 inputData)
    {
        await _getValidator.ValidateAsync(inputData, options => options.ThrowOnFailures());

        // A missing id raises FileNotFoundException before any tenant check, a different exception
        // from the UnauthorizedAccessException raised for a record owned by another tenant.
        LobbyCert cert = await _lobbyCertsRepository.GetByCertificateId(inputData.LobbyCertificateId)
            ?? throw new FileNotFoundException();

        string tenantId = HttpContext.Items["TenantId"]?.ToString();
        // This is an ordinal, case-sensitive string comparison, so a null tenant id from Items
        // never matches a non-null stored TenantId.
        if (tenantId != cert.TenantId)
            throw new UnauthorizedAccessException();

        return ToResponse(cert);
    }


    [HttpGet("getall")]
    public async Task<LobbyCertGetAllResponseV1> GetAllCerts()
    {
        // No validator runs here; the listing is filtered only by the tenant id taken from the
        // request context.
        string tenantId = HttpContext.Items["TenantId"]?.ToString();
        List<LobbyCert> certs = await _lobbyCertsRepository.GetAllByTenantId(tenantId);

        LobbyCertGetAllResponseV1 result = new();
        // Each stored record goes through ToResponse and is added in the order GetAllByTenantId
        // returned it.
        result.AddRange(certs.Select(ToResponse));
        return result;
    }


    [HttpDelete("delete")]
    public async Task DeleteCert([FromBody] LobbyCertDeleteRequestV1 inputData)
    {
        await _deleteValidator.ValidateAsync(inputData, options => options.ThrowOnFailures());

        LobbyCert cert = await _lobbyCertsRepository.GetByCertificateId(inputData.LobbyCertificateId)
            ?? throw new FileNotFoundException();

        string tenantId = HttpContext.Items["TenantId"]?.ToString();
        if (tenantId != cert.TenantId)
            throw new UnauthorizedAccessException();

        // Deletion uses the request id, but only after the fetched record with that id was shown
        // to belong to the caller's tenant.
        await _lobbyCertsRepository.Delete(inputData.LobbyCertificateId);
    }


    [HttpPut("update")]
    public async Task UpdateCert([FromBody] LobbyCertUpdateRequestV1 inputData)
    {
        await _updateValidator.ValidateAsync(inputData, options => options.ThrowOnFailures());

        // The steps run in this order: validate the body, confirm the record exists and belongs to
        // the tenant, check the new certificate, then write. A failing certificate leaves the
        // stored record untouched.
        string tenantId = HttpContext.Items["TenantId"]?.ToString();

        LobbyCert cert = await _lobbyCertsRepository.GetByCertificateId(inputData.LobbyCertificateId)
            ?? throw new FileNotFoundException();

        if (tenantId != cert.TenantId)
            throw new UnauthorizedAccessException();

        try
        {
            _certificateLoader.ValidatePkcs12Cert(inputData.Certificate, EncryptionHelper.tryDecrypt(inputData.CertificatePassword));
        }
        catch (Exception ex)
        {
            string message = "Failed to validate lobby certificate. " + ex.Message;
            _logger.JalviviaError(ex, message);
            throw new ArgumentException(message);
        }

        // The tenant id passed here is the caller's, which equals cert.TenantId once the check
        // above has passed.
        await _lobbyCertsRepository.Update(
            inputData.LobbyCertificateId,
            tenantId,
            inputData.Certificate,
            EncryptionHelper.tryEncrypt(inputData.CertificatePassword),
            inputData.CertificateCloudEnvironment);
    }


    /// <summary>
    /// Copies the stored fields one to one, including CertificatePassword exactly as the repository
    /// returns it.
    /// </summary>
    private static LobbyCertGetResponseV1 ToResponse(LobbyCert cert) => new()
    {
        LobbyCertificateId = cert.Id,
        TenantId = cert.TenantId,
        Certificate = cert.Certificate,
        CertificatePassword = cert.CertificatePassword,
        CertificateCloudEnvironment = cert.CertificateCloudEnvironment
    };

}
