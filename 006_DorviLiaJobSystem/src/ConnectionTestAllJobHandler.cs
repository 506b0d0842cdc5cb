/*
 * Runs a connection test over the video systems listed in a job payload and returns the same list
 * with updated fields. After claiming the job, Run decrypts and deserializes the payload. It then
 * queues the Cisco CE, TC and IX systems, and up to eight parallel workers drain that queue by
 * asking each endpoint for its system information. Next it matches Webex systems against a device
 * list fetched from Webex. Results are written back onto the VideoSystemVM objects, and the list
 * and the running log are serialized, encrypted and passed to the job manager on completion. The
 * running-log builder is an instance field, cleared at the start of each run.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System.Text;
using System.Net;


namespace DorviLia.JobSystem;

public class ConnectionTestAllJobHandler : IJobHandler
{
    private readonly ILogger<ConnectionTestAllJobHandler> _logger;
    private readonly IJobManager          jobManager;
    private readonly IDbConnectionFactory dbConnectionFactory;
    private readonly IEndpointConfigInformation _webexEndpointInformation;
    private readonly ICiscoEndpointReader _ciscoEndpointReader;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILoggerFactory _loggerFactory;

    // per job
    private StringBuilder sbRunningLog = new StringBuilder();
    /// <summary>
    /// Created in Run only when the payload has Webex systems and a Webex connection; in other runs
    /// it keeps whatever an earlier run assigned.
    /// </summary>
    private WebexCommands WebexCommands;

    public ConnectionTestAllJobHandler(
        IJobManager          jobManager, 
        IDbConnectionFactory dbConnectionFactory,
        IEndpointConfigInformation webexEndpointInformation,
        ICiscoEndpointReader ciscoEndpointReader,
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory)
    {
        this.jobManager           = jobManager;
        this.dbConnectionFactory  = dbConnectionFactory;
        _ciscoEndpointReader            = ciscoEndpointReader;
        _webexEndpointInformation       = webexEndpointInformation;
        _httpClientFactory        = httpClientFactory;
        _loggerFactory            = loggerFactory;
        // The factory is kept so Run can also create a logger for the WebexCommands instance it
        // builds.
        _logger                   = _loggerFactory.CreateLogger<ConnectionTestAllJobHandler>();
    }
    
    public JobType JobType => JobType.ConnectionTestAll;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        // The token is checked only here; once the job is taken, the run goes through to Complete
        // without looking at it again.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        // When TakeJob returns false the handler logs and returns without reading the payload or
        // changing the job.
        if (jobManager.TakeJob(job.JobId))
        {
            _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
        }
        else
        {
            _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
            return;
        }

        // Drops text left over from an earlier run, since the builder lives on the handler
        // instance rather than on the job.
        sbRunningLog.Clear();
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        LogIt(job.JobId, $"Beginning Connection Tests");

        // StartImmediate is true and the job payload contains the settings to test,
        //		the database may or may not be updated yet with the settings.
        ConnectionTestAllPayload payload = jobManager.GetPayload<ConnectionTestAllPayload>(job);
        // The Webex client secret is decrypted only when a Webex connection is present, while the
        // video-system list is always decrypted and then parsed as JSON.
        if (payload.WebexConnection != null)
        {
            payload.WebexConnection.webexClientSecret = EncryptionHelper.tryDecrypt(payload.WebexConnection.webexClientSecret);
        }

        payload.VideoSystemsString = EncryptionHelper.tryDecrypt(payload.VideoSystemsString);

        List<VideoSystemVM> videoSystems =
            JsonConvert
                .DeserializeObject<List<VideoSystemVM>>(payload.VideoSystemsString);

        // Systems whose Type is "2" or "3" are only reported here; whether they are also tested
        // depends on their EndpointType in the filter below.
        foreach (VideoSystemVM nonTestableVideoSystem in videoSystems.Where(v => v.Type == "3" || v.Type == "2"))
        {
            LogIt(job.JobId, $"Not testing connection {GetEndpointDescriptor(nonTestableVideoSystem)} - type {VideoSystemViewModel.ToVideoSystemTypesName(nonTestableVideoSystem.Type)}");
        }

        //concurrency
        ConcurrentQueue<VideoSystemVM> endpointsQueue = new ConcurrentQueue<VideoSystemVM>();
        // Only Cisco CE, TC and IX systems are queued, and each queued system is dequeued by
        // exactly one worker.
        foreach (VideoSystemVM x in videoSystems.Where(v => v.EndpointType == EndpointTypes.CiscoCE || v.EndpointType == EndpointTypes.CiscoTC || v.EndpointType == EndpointTypes.CiscoIX))
        {
            endpointsQueue.Enqueue(x);
        }
        ConcurrentBag<string> logMessages = new ConcurrentBag<string>();
        // Parallel.For blocks until all eight iterations finish, and each iteration loops until
        // the queue is empty, so eight is the upper bound on concurrent endpoint checks, not the
        // number of systems; GetAwaiter().GetResult() makes each worker wait synchronously for its
        // async check.
        Parallel.For(0, 8, i =>
        {
            while (endpointsQueue.TryDequeue(out VideoSystemVM each))
            {
                // Test the Cisco endpoints
                RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse endpointInformation = CheckVideoSystemConnectivity(each, payload.DirectProxyDetails).GetAwaiter().GetResult();
                // Connected is set from the outcome for every queued system, whether the check
                // succeeded or not.
                each.Connected = endpointInformation.Success;
                string log;
                if (endpointInformation.Success)
                {
                    // Update the video system with values from the endpoint
                    log = UpdateExistingVideoSystem(each, endpointInformation);
                }
                else
                {
                    log = $"Tested {GetEndpointDescriptor(each)} Connection: False";
                }
                // Results go into a ConcurrentBag rather than through LogIt, so the StringBuilder,
                // which is not thread-safe, is appended only from Run's own thread; the bag keeps
                // no insertion order, so the joined text may list systems in any order.
                logMessages.Add(log);
                jobManager.UpdateProgress(job.JobId, log);
            }
        });

        // update log after blocking endpoint operations above (the Parallel.For loop)
        string csLogMessages = string.Join(Environment.NewLine, logMessages);
        // All Cisco results are appended as one entry once every worker has finished.
        LogIt(job.JobId, csLogMessages);

        // Webex systems are checked only when the payload also carries a Webex connection; without
        // one they keep their incoming Connected value.
        if (videoSystems.Any(v => v.EndpointType == EndpointTypes.WebexTeams) && payload.WebexConnection != null)
        {
            // test the Webex endpoints, webex devices call does not support serial numbers, so query all the webex endpoints and take their serial numbers
            bool useAdmin = payload.WebexConnection.ConnectionType == ConnectionType.CISCO_WEBEX_V2
                            || payload.WebexConnection.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX;
            
            
            // useAdmin is true only for the CISCO_WEBEX_V2 and CISCO_FEDRAMP_WEBEX connection
            // types; the Webex proxy comes from WebexProxyDetails, separate from the
            // DirectProxyDetails used for Cisco checks, and is null when absent.
            WebexCommands = new WebexCommands(dbConnectionFactory, _webexEndpointInformation, _httpClientFactory, payload.WebexConnection.webexClientId, payload.WebexConnection.webexClientSecret, payload.WebexConnection.refreshToken, useAdmin, logger: _loggerFactory.CreateLogger<WebexCommands>());
            WebProxy? proxy = payload.WebexProxyDetails?.ToWebProxy();
            WebexCommands.SetupHttpClientsWithProxy(proxy);
            // One device list is fetched, and every Webex system is matched against it by
            // WebexDeviceId.
            List<WebexDeviceDTO> deviceDTOs = await WebexCommands.GetDevices();
            foreach (VideoSystemVM webexEndpoint in videoSystems.Where(v => v.EndpointType == EndpointTypes.WebexTeams))
            {
                if (deviceDTOs.Any(w => w.Id == webexEndpoint.WebexDeviceId))
                {
                    WebexDeviceDTO device = deviceDTOs.First(w => w.Id == webexEndpoint.WebexDeviceId);
                    webexEndpoint.SerialNumber = device.Serial;
                    if (webexEndpoint.IPAddress.ToLower().StartsWith("http://"))
                    {
                        webexEndpoint.IPAddress = "http://" + device.Ip;
                    }
                    else
                    {
                        webexEndpoint.IPAddress = "https://" + device.Ip;
                    }
                    webexEndpoint.Connected = true;
                    LogIt(job.JobId, $"Tested Webex Endpoint {GetEndpointDescriptor(webexEndpoint)} Connection: True");
                }
                else
                {
                    // A system whose device id is not in the list is marked not connected, and its
                    // address and serial are left unchanged.
                    webexEndpoint.Connected = false;
                    LogIt(job.JobId, $"Tested Webex Endpoint {GetEndpointDescriptor(webexEndpoint)} Connection: False");
                }
            }
        }

        // testing endpoints ends
        stopwatch.Stop();
        // Only the Minutes, Seconds and Milliseconds components are formatted, so 75.25 s gives
        // "1m:15s:250ms".
        string duration = string.Format("{0}m:{1}s:{2}ms", stopwatch.Elapsed.Minutes, stopwatch.Elapsed.Seconds, stopwatch.Elapsed.Milliseconds);
        _logger.JalviviaInformation($"\nConnection Tests Finished. Tested {videoSystems.Count} video systems. Elapsed time: {duration}");
        // The response holds every video system from the payload, tested or not, together with the
        // full running log, and is encrypted before being stored as the job result.
        string jobPayload = JsonConvert.SerializeObject(new ConnectionTestAllResponse{videoSystems = videoSystems, log = sbRunningLog.ToString()});
        jobPayload = EncryptionHelper.Encrypt(jobPayload);
        jobManager.Complete(job.JobId, jobPayload, $"Connection Tests Finished.");
    }

    // Get addressable description of endpoint e.g IP address, URI, name.
    private string GetEndpointDescriptor(VideoSystemVM videoSystem)
    {
        // Returns the first non-empty value from IP address, then URI, then serial number; a
        // system with only serial 123 gives "S/N: 123", and one with none of the three gives an
        // empty string.
        if (!string.IsNullOrEmpty(videoSystem.IPAddress))
        {
            return videoSystem.IPAddress;
        }
        else if (!string.IsNullOrEmpty(videoSystem.URI))
        { 
            return videoSystem.URI;
        }
        else if (!string.IsNullOrEmpty(videoSystem.SerialNumber))
        {
            return $"S/N: {videoSystem.SerialNumber}";
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies reported values onto the queued VideoSystemVM in place and returns a multi-line log
    /// entry naming each field it set; Run calls it only after a successful connectivity check.
    /// </summary>
    private string UpdateExistingVideoSystem(VideoSystemVM original, RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse newInfo)
    {
        StringBuilder sbLogMessage = new StringBuilder();
        
        sbLogMessage.AppendLine($"Tested {GetEndpointDescriptor(original)}. Connection: True");

        
        // needed when adding new video systems
        if (!string.IsNullOrEmpty(newInfo.SystemInformation.SoftwareVersion))
        {
            original.SoftwareVersion = newInfo.SystemInformation.SoftwareVersion;
            sbLogMessage.AppendLine($"    SoftwareVersion: {original.SoftwareVersion}");
        }
        if (!string.IsNullOrEmpty(newInfo.SystemInformation.SerialNumber))
        {
            original.SerialNumber = newInfo.SystemInformation.SerialNumber;
            sbLogMessage.AppendLine($"    SerialNumber: {original.SerialNumber}");
        }

        // These capability flags are only ever set to true here; a false reading leaves the stored
        // value as it was.
        if (newInfo.SystemInformation.HasHttpFeedbackSlots)
        {
            original.Capability.DHCP = newInfo.SystemInformation.HasHttpFeedbackSlots;
            sbLogMessage.AppendLine($"    Capability DHCP: {original.Capability.DHCP}");
        }
        if (newInfo.SystemInformation.HasPeopleCountSensor)
        {
            original.Capability.PeopleCount = newInfo.SystemInformation.HasPeopleCountSensor;
            sbLogMessage.AppendLine($"    Capability PeopleCount: {original.Capability.PeopleCount}");
        }
            
        // EndpointType is reassigned unconditionally, so an empty reported version sets it to
        // Unknown even though SoftwareVersion itself was kept.
        original.EndpointType = GetSoftwareType(newInfo.SystemInformation.SoftwareVersion);
        sbLogMessage.AppendLine($"    EndpointType: {original.EndpointType}");

        return sbLogMessage.ToString();
    }

    /// <summary>
    /// Maps a version by its first two letters, ignoring case: "Ce…" gives CiscoCE, "tc…" CiscoTC
    /// and "IX…" CiscoIX, while null, empty or any other prefix gives Unknown.
    /// </summary>
    private EndpointTypes GetSoftwareType(string softwareVersion)
    {
        if (string.IsNullOrEmpty(softwareVersion))
        {
            return EndpointTypes.Unknown;
        }
        if (softwareVersion.ToLower().StartsWith("ce"))
        {
            return EndpointTypes.CiscoCE;
        }
        if (softwareVersion.ToLower().StartsWith("tc"))
        {
            return EndpointTypes.CiscoTC;
        }
        if (softwareVersion.ToLower().StartsWith("ix"))
        {
            return EndpointTypes.CiscoIX;
        }

        return EndpointTypes.Unknown;
    }

    // Gathers system information from the room endpoint.
    private async Task<RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse>
        CheckVideoSystemConnectivity(VideoSystemViewModel videoSystem, ProxyServerDetails? proxyDetails)
    {
        // The proxy is null when no DirectProxyDetails are given; Success starts true and is
        // cleared by any exception while reading, in which case SystemInformation stays unset.
        WebProxy? proxy = proxyDetails?.ToWebProxy();
        RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse response = new RoomEndpointCsvImportJobHandler.CiscoEndpointInformationResponse { Success = true };
        try
        {
            // The stored password goes through tryDecrypt before being passed to the reader.
            response.SystemInformation = await _ciscoEndpointReader.GetSystemInformation(videoSystem.IPAddress, videoSystem.Username, EncryptionHelper.tryDecrypt(videoSystem.Password), proxy);

        }
        catch
        {
            response.Success = false;
        }
        return response;
    }

    /// <summary>
    /// Updates the specified job/log with the information.
    /// </summary>
    /// <param name="jobId">The job identifier.</param>
    /// <param name="message">The information.</param>
    void LogIt(long jobId, string message)
    {
        // Each message goes to the running log returned with the job result, the debug log and the
        // job's progress, in that order.
        sbRunningLog.AppendLine(message);
        _logger.JalviviaDebug(message);
        jobManager.UpdateProgress(jobId, message);
    }

}
