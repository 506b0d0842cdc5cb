/*
 * Polls the shared data fetcher once a second for Cisco endpoint Live and EndpointCDR records and
 * copies recent call state into the endpoint status repository. Run starts a timer, and its
 * callback calls StartDataFetchingLoop only when the previous pass has set _fetchingLoopIsFinished
 * back to true. A callconnected event writes the call URI, id, direction and connect time for its
 * video system. A microphonemute event writes a MicrophonesMute value. A CDR clears the four call
 * values when its call id matches the stored one. Events older than the live window are ignored.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Deployer.Configbot;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravoadapter.DataPipes;
using DorviLia.lorravoadapter.Models;

using static DorviLia.lorravoadapter.Models.LorraVoReadyData;

namespace DorviLia.lorravoadapter.DataAdapters;

public class EndpointEventsDataAdapter : IDisposable
{
    private readonly ILogger<EndpointEventsDataAdapter> _logger;
    private const string _adapterName = "EndpointEventsDataAdapter";
    List<ProviderKind> _providerKindsOfInterest;
    List<EventKind> _eventKindsOfInterest;
    /// <summary>
    /// Timer period in milliseconds. The first tick fires immediately because the due time is 0.
    /// </summary>
    int _repeatIntervalMilliSec = 1000;
    /// <summary>
    /// Events dated earlier than this many minutes before now are ignored. With 10, at 12:05 UTC
    /// the cutoff is 11:55, so an event dated 11:58 is applied and one dated 11:50 is dropped.
    /// </summary>
    int _liveDataWindowMinutes = 10;
    private Timer _timerWorker;

    private readonly IDataFetching _dataFetching;
    private readonly IEndpointStatusRepository _endpointStatusRepository;
    private string _softwareVersion;

    /// <summary>
    /// Cleared at the start of a pass and set again at its end. Timer ticks that see it false do
    /// nothing.
    /// </summary>
    private bool _fetchingLoopIsFinished;

    public EndpointEventsDataAdapter(
        IDataFetching dataFetching,
        IEndpointStatusRepository endpointStatusRepository,
        ILogger<EndpointEventsDataAdapter> logger)
    {
        _providerKindsOfInterest = new List<ProviderKind> { ProviderKind.CiscoEndpoint };
        _eventKindsOfInterest = new List<EventKind> {
            EventKind.Live,
            EventKind.EndpointCDR
        };

        _dataFetching = dataFetching;
        _endpointStatusRepository = endpointStatusRepository;
        _softwareVersion = VersionFile.CurrentPatchVersion.FullVersionString;

        _logger = logger;
    }

    private async Task StartDataFetchingLoop()
    {
        try
        {
            _fetchingLoopIsFinished = false;
            // Requests at most 10000 records for this adapter name and software version.
            List<LorraVoReadyData>? data = await _dataFetching.Fetch(_adapterName, _softwareVersion, _providerKindsOfInterest, _eventKindsOfInterest, 10000);

            if (data != null && data.Count > 0)
            {
                _logger.JalviviaDebug($"Fetching live endpoint event data (LorraVo), found {data.Count} objects.");
            }

            // A null or empty result ends the pass early. The flag is reset here because the
            // return skips the assignment after the catch.
            if (data == null || data.Count < 1)
            {
                _fetchingLoopIsFinished = true;
                return;
            }

            // Records are handled in ascending id order. Within one batch, a connect and the CDR
            // that ends it are therefore applied in id order, and the CDR check below compares
            // against the call id that the connect wrote.
            foreach (LorraVoReadyData d in data.OrderBy(d => d.id))
            {
                if (d.readydataDeserialized != null)
                {
                    if (d.eventkind == EventKind.Live.ToString())
                    {
                        // The subtype match here ignores case, while the microphonemute branch
                        // compares the string exactly.
                        if (d.eventsubtype.ToLower() == "callconnected")
                        {
                            DorviLia.Config.Library.Models.EndpointEvents.EndpointCallConnected data1 =
                                (DorviLia.Config.Library.Models.EndpointEvents.EndpointCallConnected)d.readydataDeserialized;

                            // The connect is applied only if its event date is inside the live
                            // window.
                            if (data1.EventDate > DateTime.UtcNow.AddMinutes(-_liveDataWindowMinutes))
                            {
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallUri, data1.Data.CallbackNumber);
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallId, data1.Data.CallId.ToString());
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallDirection, data1.Data.Direction);
                                // The connect time is stored as text with six fractional-second
                                // digits, and the T and Z are copied literally.
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallConnectedAt, data1.EventDate.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ"));

                            }
                        }
                        else if (d.eventsubtype == "microphonemute")
                        {
                            DorviLia.Config.Library.Models.EndpointEvents.EndpointMicrophonesMuted data1 =
                                (DorviLia.Config.Library.Models.EndpointEvents.EndpointMicrophonesMuted)d.readydataDeserialized;

                            if (data1.EventDate > DateTime.UtcNow.AddMinutes(-_liveDataWindowMinutes))
                            {
                                // Written under a plain string key rather than an
                                // EndpointStatusKeys constant.
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, "MicrophonesMute", data1.Data.MicrophonesMuted);
                            }
                        }
                    }
                    else if (d.eventkind == EventKind.EndpointCDR.ToString())
                    {
                        Core.Library.Models.CDR.CiscoEndpointCDR data1 =
                            (Core.Library.Models.CDR.CiscoEndpointCDR)d.readydataDeserialized;

                        // CDRs are filtered on their end time against the same window.
                        if (data1.EndTime > DateTime.UtcNow.AddMinutes(-_liveDataWindowMinutes))
                        {
                            string? callId = _endpointStatusRepository.GetStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallId);

                            // State is cleared only when the ending call is the one currently
                            // recorded, so a CDR for an earlier call leaves a newer call's values
                            // in place. A missing stored id never matches.
                            if (callId == data1.Data.CallId.ToString())
                            {
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallUri, string.Empty);
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallId, string.Empty);
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallDirection, string.Empty);
                                _endpointStatusRepository.AddOrRemoveStatusValue(data1.VideoSystemId, EndpointStatusKeys.CurrentCallConnectedAt, string.Empty);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed cast of readydataDeserialized, abandons the rest of
            // the batch. The flag is still reset after the catch, so the next tick starts a new
            // pass.
            _logger.JalviviaError($"Join Event data adapter could not fetch data, {ex}");
        }

        _fetchingLoopIsFinished = true;
    }

    private void FetchData()
    {
        // Starts true so that the first tick, due immediately, runs a pass.
        _fetchingLoopIsFinished = true;
        // The callback is an async lambda, so the timer does not wait for the pass. Only the flag
        // tells later ticks that a pass is running.
        _timerWorker = new Timer(async state =>
        {
            if (_fetchingLoopIsFinished)
            {
                await StartDataFetchingLoop();
            }
        },
        null,
        0, //due
        _repeatIntervalMilliSec); //periodic
    }

    public void Run()
    {
        FetchData();
    }

    public void Dispose()
    {
        if (_timerWorker != null)
        {
            // Stops further ticks; a pass already running is not awaited. _timerWorker is set only
            // once Run has been called, which is why it can be null here.
            _timerWorker.Dispose();
        }
    }
}
