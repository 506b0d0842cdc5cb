/*
 * Reads a Cisco endpoint's configuration and reports whether HTTP feedback slots are available and
 * which settings differ from the values the system needs. After claiming the job, it reads the
 * credentials payload and decrypts the password. It fetches the configuration document once and
 * runs both checks against that same document. The job completes with a CiscoConfiguration that
 * holds the slot flag and the warnings.
 */
using System.Net;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Config.Library.Models.VideoSystems;

using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

public class CiscoCriticalValuesJobHandler : IJobHandler
{
    private readonly ILogger<CiscoCriticalValuesJobHandler> _logger;
    private readonly IJobManager jobManager;
    private readonly ICiscoEndpointReader _ciscoEndpointReader;

    public CiscoCriticalValuesJobHandler(IJobManager jobManager, ICiscoEndpointReader ciscoEndpointReader, ILogger<CiscoCriticalValuesJobHandler> logger)
    {
        this.jobManager = jobManager;
        _ciscoEndpointReader = ciscoEndpointReader;
        _logger = logger;
    }

    public JobType JobType => JobType.CiscoCriticalValues;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return;

        if (jobManager.TakeJob(job.JobId))
        {
            // Claiming must succeed before progress is reported; otherwise the handler logs and
            // returns with the job untouched.
            _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
        }
        else
        {
            _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");

            return;
        }

        var connection = jobManager.GetPayload<VideoSystemCredentialsPayload>(job);

        var status = $"Starting to check critical values on Cisco endpoint {connection.IP}";
        this.jobManager.UpdateProgress(job.JobId, status);
        _logger.JalviviaDebug(status);

        WebProxy? proxyserver;
        proxyserver = connection.ProxyServerDetails?.ToWebProxy();

        // The decrypted password overwrites the field on the payload object, and that field is
        // what GetConfiguration receives.
        connection.Password = EncryptionHelper.tryDecrypt(connection.Password);

        // Each entry pairs an XPath into the configuration document with the value it is expected
        // to hold and a message text. The whole list goes to CheckCriticalValues, whose return
        // value becomes Warnings.
        List<CiscoCriticalValues> thingsToCheck = new List<CiscoCriticalValues>
        {
            new CiscoCriticalValues { XPath = "/Configuration/HttpFeedback/TlsVerify", RequiredValue = "Off", Message = "TLS verify for HTTP feedback  is currently set to On. This can cause problems, please change it to Off." },
            new CiscoCriticalValues { XPath = "/Configuration/RoomAnalytics/PeopleCountOutOfCall", RequiredValue = "On", Message = "PeopleCountOutOfCall is currently set to Off. This can cause problems, please change it to On." },
            new CiscoCriticalValues { XPath = "/Configuration/RoomAnalytics/PeoplePresenceDetector", RequiredValue = "On", Message = "PeoplePresenceDetector is currently set to Off. This can cause problems, please change it to On." }
        };

        CiscoConfiguration configuration = new();

        // One fetch only; the same document is passed to both checks below.
        var document = await _ciscoEndpointReader.GetConfiguration(connection.IP, connection.Username, connection.Password, proxyserver);

        configuration.HasHttpFeedbackSlots = _ciscoEndpointReader.CheckHttpFeedbackSlotsAvailable(document);
        configuration.Warnings = _ciscoEndpointReader.CheckCriticalValues(document, thingsToCheck);
        
        this.jobManager.Complete<CiscoConfiguration>(job.JobId, configuration, "Loading finished");
    }
}
