/*
 * Runs one Poly connection test job. It claims the job, reads the address, user name and encrypted
 * password from the payload, opens an SSH client and asks the system for its mute state. The job
 * ends complete when any answer comes back, and in error when none comes or an exception is
 * thrown.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

/// <summary>
/// Tests the SSH connection to a Poly video system. The payload is an EndpointConnectionTest with
/// an encrypted password; the result is true once the system answers the mute query.
/// </summary>
public class PolyConnectionTestJobHandler : IJobHandler
{
    private readonly ILogger<PolyConnectionTestJobHandler> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IJobManager _jobManager;

    public PolyConnectionTestJobHandler(IJobManager jobManager, ILoggerFactory loggerFactory)
    {
        _jobManager = jobManager;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<PolyConnectionTestJobHandler>();
    }

    public JobType JobType => JobType.PolyConnectionTest;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // When the job cannot be taken, it is left as it is and nothing is tested.
        if (!_jobManager.TakeJob(job.JobId))
        {
            _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
            return;
        }

        _jobManager.UpdateProgress(job.JobId, "Connecting to the Poly video system");
        EndpointConnectionTest payload = _jobManager.GetPayload<EndpointConnectionTest>(job);

        try
        {
            // The password is decrypted only here, and the client is disposed when the method
            // leaves the try block.
            using var client = new PolySSHClient(payload.ip, payload.username, EncryptionHelper.tryDecrypt(payload.password),
                _loggerFactory.CreateLogger<PolySSHClient>());
            bool? muted = await client.GetIsMuted();
            // Either true or false means the system answered; only null counts as no answer.
            if (muted == null)
            {
                _jobManager.CompleteInError(job.JobId, "The Poly video system did not answer.");
                return;
            }

            _jobManager.Complete(job.JobId, true, "Connected to the Poly video system.");
        }
        catch (Exception ex)
        {
            // Any exception from connecting or querying ends the job in error with its message.
            _logger.JalviviaError($"Poly connection test failed for {payload.ip}. {ex.Message}");
            _jobManager.CompleteInError(job.JobId, "Failed to connect to the Poly video system. " + ex.Message);
        }
    }
}
