/*
 * Tests whether a stored calendar provider connection works and reports the outcome as a boolean
 * job result. The job is claimed first, then its payload is read as a ConnectionTypeConfig and an
 * optional proxy is built from it. A provider-specific room list API is then created, with any
 * stored secrets decrypted first. For EWS and Google, success means GetRooms returned without
 * throwing. For the Graph variants, the result is whatever TestConnection returns. Any exception
 * is logged and the job completes with false instead of an error state.
 */
using System.Net;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Attributes;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.GoogleCalendar;
using DorviLia.Core.Integrations.MicrosoftGraph;

using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

[PendingRemoval("Can be removed whenever ConfigV1 is removed")]
public class CalendarServerTestJobHandler : IJobHandler
{
    private readonly ILogger<CalendarServerTestJobHandler> _logger;
    private readonly IJobManager jobManager;

    public CalendarServerTestJobHandler(IJobManager jobManager, ILogger<CalendarServerTestJobHandler> logger)
    {
        this.jobManager = jobManager;
        _logger = logger;
    }

    public JobType JobType => JobType.TestCalendarProviderConnection;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        // This check comes before TakeJob, so a cancelled run returns without claiming the job or
        // reporting anything on it.
        if (cancellationToken.IsCancellationRequested) return;

        // Progress and completion are only reported after a successful claim; when TakeJob returns
        // false the handler writes a line to the console and leaves the job alone.
        if (jobManager.TakeJob(job.JobId))
        {
            Console.WriteLine($"Taken job ID: {job.JobId}");
        }
        else
        {
            Console.WriteLine($"Can't take job ID: {job.JobId}");

            return;
        }

        this.jobManager.UpdateProgress(job.JobId, "Starting to gather data");

        var connection = jobManager.GetPayload<ConnectionTypeConfig>(job);
        WebProxy? proxyserver;
            
        // This is null when the payload has no proxy details, and that null is passed unchanged to
        // every API constructor below.
        proxyserver = connection.ProxyServerDetails?.ToWebProxy();

        switch(connection.Connection.ConnectionType)
        {
            case Appliance.Core.Library.Config.ConnectionType.EWS:

                try 
                {
                    // The returned rooms are discarded; only whether GetRooms completes or throws
                    // decides the result. The password is passed through tryDecrypt before use.
                    await new MicrosoftEWSRoomListApi(connection.Connection.EwsUsername, EncryptionHelper.tryDecrypt(connection.Connection.EwsPassword), connection.Connection.EwsDomain, connection.Connection.EwsUrl, proxyserver).GetRooms();
                } 
                catch(Exception e)
                {
                    _logger.JalviviaError($"Connection test for EWS failed {e}");

                    // A failed test is still reported through Complete with a false result, not
                    // through an error completion, so callers read success or failure from the
                    // boolean.
                    jobManager.Complete<bool>(job.JobId, false, "Loading finished");

                    return;
                }

                jobManager.Complete<bool>(job.JobId, true, "Loading finished");
            break;

            case Appliance.Core.Library.Config.ConnectionType.GOOGLE:
            // Both Google connection types share the same construction and the same check.
            case Appliance.Core.Library.Config.ConnectionType.GOOGLE_USER_ACCOUNT:

                try 
                {
                    // Email, client ID and the three decrypted secrets go straight to the
                    // constructor. As with EWS, reaching the line after this call counts as
                    // success.
                    await new GoogleRoomListApi(this._logger, connection.Connection.GoogleEmail, EncryptionHelper.tryDecrypt(connection.Connection.GoogleFileContents), connection.Connection.GoogleClientId, EncryptionHelper.tryDecrypt(connection.Connection.GoogleClientSecret), EncryptionHelper.tryDecrypt(connection.Connection.GoogleRefreshToken), proxyserver).GetRooms();
                } 
                catch(Exception e)
                {
                    _logger.JalviviaError($"Connection test for Google failed {e}");
                    jobManager.Complete<bool>(job.JobId, false, "Loading finished");
                    return;
                }

                jobManager.Complete<bool>(job.JobId, true, "Loading finished");

            break;

            case Appliance.Core.Library.Config.ConnectionType.GRAPH:
            case Appliance.Core.Library.Config.ConnectionType.US_GOV_L4_GRAPH:
            case Appliance.Core.Library.Config.ConnectionType.US_GOV_L5_DOD_GRAPH:
                // Declared outside the try so that the value can be used in the Complete call
                // after the catch block.
                bool testResult;
                try 
                {
                    MicrosoftGraphRoomListApi graphApi;
         
                    // Chooses the endpoints. US_GOV_L4_GRAPH and US_GOV_L5_DOD_GRAPH pass their
                    // ApiUrl and AuthUrl from GraphUrlConfigs, and plain GRAPH uses the
                    // constructor without URLs.
                    switch (connection.Connection.ConnectionType)
                    {
                        case Appliance.Core.Library.Config.ConnectionType.US_GOV_L4_GRAPH:
                            graphApi = new MicrosoftGraphRoomListApi(connection.Connection.GraphClientId, connection.Connection.GraphTenantId, EncryptionHelper.tryDecrypt(connection.Connection.GraphClientSecret), connection.Connection.GraphEmail, proxyserver, GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl);
                        break;

                        case Appliance.Core.Library.Config.ConnectionType.US_GOV_L5_DOD_GRAPH:
                            graphApi = new MicrosoftGraphRoomListApi(connection.Connection.GraphClientId, connection.Connection.GraphTenantId, EncryptionHelper.tryDecrypt(connection.Connection.GraphClientSecret), connection.Connection.GraphEmail, proxyserver, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl, GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl);
                        break;

                        default:
                            graphApi = new MicrosoftGraphRoomListApi(connection.Connection.GraphClientId, connection.Connection.GraphTenantId, EncryptionHelper.tryDecrypt(connection.Connection.GraphClientSecret), connection.Connection.GraphEmail, proxyserver);
                        break;

                    }

                    // Unlike the other providers, Graph yields a boolean, so a test can report
                    // false here without any exception being thrown.
                    testResult = await graphApi.TestConnection();
                } 
                catch (Exception e)
                {
                    _logger.JalviviaError($"Connection test for Graph failed {e}");
                    jobManager.Complete<bool>(job.JobId, false, "Loading finished");
                    return;
                }

                jobManager.Complete<bool>(job.JobId, testResult, "Loading finished");

            break;
        }
    }
}
