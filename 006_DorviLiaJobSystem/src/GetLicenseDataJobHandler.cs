/*
 * Checks a license key by taking the job, validating the payload's annotations, asking the license
 * service for a license and storing the resulting SynergyLicense on the job. Any exception in
 * these steps, a failed validation included, is logged and turned into an error completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra;
using DorviLia.DalroTra.Models;

namespace DorviLia.JobSystem;

public class GetLicenseDataJobHandler : IJobHandler
{
    private readonly ILogger<GetLicenseDataJobHandler> _logger;
    private readonly IJobManager _jobManager;
    private readonly IGatsbyLicenseService _gatsbyLicenseService;
    private readonly ILicenseReader _licenseReader;

    public JobType JobType => JobType.CheckLicenseKeyInfo;

    public GetLicenseDataJobHandler(IJobManager jobManager, ILicenseReader licenseReader, IGatsbyLicenseService gatsbyLicenseService, ILogger<GetLicenseDataJobHandler> logger)
    {
        _jobManager = jobManager;
        _licenseReader = licenseReader;
        _gatsbyLicenseService = gatsbyLicenseService;
        _logger = logger;
    }

    public Task Run(Job job, CancellationToken cancellationToken)
    {
        // The try also covers the take and payload steps, so an exception from TakeJob or
        // GetPayload is reported as a license check error as well.
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            if (_jobManager.TakeJob(job.JobId))
            {
                Console.WriteLine($"Taken job ID: {job.JobId}");
            }
            else
            {
                Console.WriteLine($"Can't take job ID: {job.JobId}");
                return Task.CompletedTask;
            }

            var payload = _jobManager.GetPayload<LicenseRequestPayload>(job);
            // Validation runs before any progress is written, so an invalid payload goes straight
            // to the catch.
            AnnotatedClassValidator.ValidateObject(payload);

            _jobManager.UpdateProgress(job.JobId, "Getting license information");
            var result = GetLicenseData(payload);
            _jobManager.Complete(job.JobId, result, "Loading finished");
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"License Check Error {e}");
            _jobManager.CompleteInError(job.JobId, $"License Check Error {e}");
            return Task.CompletedTask;
        }
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Starts from an invalid license that carries only the API key. Expiry, key and Valid are
    /// filled in only when the service result is non-null, successful and holds a license, so a
    /// failed or empty response still gives an invalid license rather than an exception.
    /// </summary>
    private SynergyLicense GetLicenseData(LicenseRequestPayload payload)
    {
        var license = new SynergyLicense
        {
            Valid = false,
            ApiKey = payload.ApiKey,
        };

        var licenseResult = _gatsbyLicenseService.RequestLicense(payload.ApiKey, payload.VersionNumber, payload.Domains, payload.ProxyServerDetails?.ToWebProxy());
        if (licenseResult?.IsSuccessful == true && licenseResult.License != null)
        {
            license.Expires = licenseResult.License.ContractExpireAt;
            license.License = licenseResult.License.Key;
            license.Valid = true;

            // The license is passed by ref, so the reader may change its fields or replace the
            // object that is returned.
            _licenseReader.ConvertToLicenseObject(licenseResult.License, ref license);
        }

        return license; 
    }
}
