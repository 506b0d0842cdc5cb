/*
 * Tests a connection to a provisioning API. After taking the job and checking the payload, it
 * builds an HTTP client factory and a credential source from the payload for this one test, then
 * calls the version endpoint. Success, or the exception message, is written back to the job
 * manager, so the outcome is reported through the job rather than thrown.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Http;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.DalroTra;
using DorviLia.DalroTra.Models;

namespace DorviLia.JobSystem;

public class GatewayConnectionTestHandler(IJobManager jobManager, ILoggerFactory loggerFactory) : IJobHandler
{
    public JobType JobType => JobType.TestConnectionToGateway;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Goes on only when the job manager accepts the take; otherwise the handler returns
        // without completing or updating the job.
        if (jobManager.TakeJob(job.JobId))
        {
            Console.WriteLine($"Taken job ID: {job.JobId}");
        }
        else
        {
            Console.WriteLine($"Can't take job ID: {job.JobId}");
            return;
        }

        var payload = jobManager.GetPayload<GatewayConnectionTestModel>(job);

        // URL, secret and tenant must all be non-blank, and this check runs on the secret as
        // stored, before it is passed through tryDecrypt.
        if (string.IsNullOrWhiteSpace(payload.Url) || string.IsNullOrWhiteSpace(payload.ClientSecret) ||
            string.IsNullOrWhiteSpace(payload.TenantId))
        {
            jobManager.CompleteInError(job.JobId, "Missing payload parameters");
            return;
        }

        payload.ClientSecret = EncryptionHelper.tryDecrypt(payload.ClientSecret);


        var authPayload = new AuthPayloadRequest
        {
            ClientSecret = payload.ClientSecret,
            TenantId = payload.TenantId
        };


        // The proxy is null when the payload has no proxy details.
        var httpClientFactory = new CustomHttpClientFactory(payload.ProxyServerDetails?.ToWebProxy());
        var credentialsManager = new StaticCredentialsManager(new Credentials
        {
            CloudId = "test-from-config-tool",
            TenantId = payload.TenantId,
            ClientSecret = payload.ClientSecret,
            PapiUrl = payload.Url
        });

        var papiClient = new ConnectApiClient(httpClientFactory, credentialsManager, loggerFactory.CreateLogger<ConnectApiClient>());

        try
        {
            // Any exception from this call, cancellation included, completes the job as
            // unsuccessful with the exception text; only a normal return reports "Connected".
            await papiClient.GetVersioninfoAll(cancellationToken);
        }
        catch (Exception e)
        {
            jobManager.Complete(job.JobId, false, e.Message);
            return;
        }

        jobManager.Complete(job.JobId, true, "Connected");
    }

    /// <summary>
    /// Returns a one-item list holding the test credential for both overloads, whatever
    /// configuration set is passed in.
    /// </summary>
    private class StaticCredentialsManager(Credentials credentials) : ICredentialsManager
    {
        public List<Credentials> GetAllPapiCredentials() => [credentials];

        public List<Credentials> GetAllPapiCredentials(ChangedConfigurationSet configurationSet) => [credentials];
    }
}
