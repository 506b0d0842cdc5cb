using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    /// <summary>
    /// A class which can be added to the Matchingengine and will detect hanging of the engine.
    /// This is not 100% accurate. If meetings matching is usually fast but see something hanging, the hang may 
    /// not be in  matching engine code. It may be any external code that is triggered over time from the 
    /// matching engine.
    /// </summary>
    public class EngineHangDetector
    {
        private readonly ILogger<EngineHangDetector> _logger;
        private readonly CancellationTokenSource _cts;
        private Task _hangDetection;
        private TimeSpan _hangThreshold;
        private TimeSpan _checkInterval;
        private DateTime? _lastMatchingStart;
        private Matchinginput? _lastInput;

        public EngineHangDetector(ILogger<EngineHangDetector> logger)
        {
            _logger = logger;
            _cts = new CancellationTokenSource();
            _hangThreshold = TimeSpan.FromSeconds(5);
            _checkInterval = TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// Should be called right before a call to Matchingengine.Match(). Records the start time, so the task started by Start() can check if
        /// matching finishes inside a predefined threshold time. If it goes over that time; hang detected --> log that.
        /// </summary>
        public void MatchingStarted(Matchinginput input)
        {
            // UTC keeps the elapsed time free of local clock shifts such as daylight saving
            // changes.
            _lastMatchingStart = DateTime.UtcNow;
            _lastInput = input;
        }

        /// <summary>
        /// Should be called right after a call to Matchingegine.Match() has been completed.
        /// </summary>
        public void MatchingDone()
        {
            // Without a start time the check in the loop never fires, so a finished run is not
            // reported.
            _lastMatchingStart = null;
            _lastInput = null;
        }

        /// <summary>
        /// A second call returns early without applying the new interval or threshold. Stop never
        /// clears the task field, so the detector cannot be started again after Stop.
        /// </summary>
        public void Start(TimeSpan? checkInterval = null, TimeSpan? hangThreshold = null)
        {
            if (_hangDetection != null)
            {
                // Already started
                return;
            }
            // Apply optional overrides if passed
            if (checkInterval.HasValue)
                _checkInterval = checkInterval.Value;
            if (hangThreshold.HasValue)
                _hangThreshold = hangThreshold.Value;

            // The loop runs on the thread pool until Stop cancels the token. It only reads the
            // fields set by MatchingStarted and MatchingDone.
            _hangDetection = Task.Run(async () =>
            {
                DateTime? lastSeenHangingStartTime = null;
                while (!_cts.Token.IsCancellationRequested)
                {
                    // A hang is reported once per matching run. The start time already warned
                    // about is remembered, so the same run is not logged every interval. With the
                    // default 5 second threshold and 1 second interval, the warning comes 5 to 6
                    // seconds after MatchingStarted.
                    if (_lastMatchingStart.HasValue && _lastMatchingStart.Value != lastSeenHangingStartTime && (DateTime.UtcNow - _lastMatchingStart.Value) > _hangThreshold)
                    {
                        _logger.JalviviaWarning($"Matching engine seems to be hanging. Please report this to DorviLia. {Environment.NewLine}{GetStringToLog(_lastInput)}");
                        lastSeenHangingStartTime = _lastMatchingStart;
                    }

                    try
                        {
                         await Task.Delay(_checkInterval, _cts.Token);
                        }
                    catch(Exception )
                        {
                        // Didn't want to catch here, but ran into 2 cases that made this neccesary:
                        // 1. System.OperationCanceledException: A task was canceled --> resolved by this try/catch
                        // 2. System.AccessViolationException: Attempted to read or write protected memory. This is often an indication that other memory is corrupt. --> resolved by this try/catch
                    }
                }
            });
        }

        public void Stop()
        {
            // Cancelling also interrupts the current delay, so the loop ends without waiting out
            // the interval.
            _cts.Cancel();
        }

        /// <summary>
        /// Returns null when no input is recorded, so the warning then ends after the line break.
        /// The full body is written after its length.
        /// </summary>
        private string GetStringToLog(Matchinginput? input)
        {
            if (input == null)
                return null;

            return $"INPUT TO MATCHING ENGINE{Environment.NewLine}" +
                    $"----------------------------------------{Environment.NewLine}" + 
                    $"   INPUT:{Environment.NewLine}" + 
                    $"      Calendarorigin:  {input.Calendarorigin.ToString()}{Environment.NewLine}" +
                    $"      Meetingid:       {(input.AppointmentId ?? "null")}{Environment.NewLine}" + 
                    $"      Title:           {(input.AppointmentTitle ?? "null")}{Environment.NewLine}" +
                    $"      Body-length:     {(input.AppointmentBody ?? "").Length.ToString()}{Environment.NewLine}" +
                    $"      PriCustRules:    {input.PrioritizeCustomerRules.ToString()}{Environment.NewLine}" +
                    (input.Headers?.Count() > 0 ? $"      Headers:         {input.Headers.Count().ToString()}{Environment.NewLine}" : "") + 
                    (input.OnetimeVmrPools?.Count() > 0 ? $"      OnetimeVmrPools: {input.OnetimeVmrPools.Count().ToString()}{Environment.NewLine}" : "") +
                    (input.PreprovisionedVmrPools?.Count() > 0 ? $"      PreprovVmrPools: {input.PreprovisionedVmrPools?.Count().ToString()}{Environment.NewLine}" : "") +
                    (input.Prematched != null ?
                        $"      Pre-match:       VideoURL:{(string.IsNullOrWhiteSpace(input.Prematched.Video_URL_finished) ? "no" : "yes")}, VideoURI:{(string.IsNullOrWhiteSpace(input.Prematched.Video_URI_finished) ? "no" : "yes")}, VideoId:{(string.IsNullOrWhiteSpace(input.Prematched.Video_Id_finished) ? "no" : "yes")}, VideoPassword:{(string.IsNullOrWhiteSpace(input.Prematched.Video_Password_finished) ? "no" : "yes")}{Environment.NewLine}" : "") +
                    $"      Body:            {input.AppointmentBody}{Environment.NewLine}" +
                    $"----------------------------------------{Environment.NewLine}";
        }
    }
}
