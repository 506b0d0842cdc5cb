/*
 * Runs as a background thread whose WorkerLoop the base class calls; 600 seconds (ten minutes) are
 * passed to the base. Each pass asks the repository for meetings ended before the cutoff and
 * filters them. It then archives them one by one through Delete with true as the second argument.
 * A pending restart request stops the pass, either at its start or between meetings.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using System;
using System.Linq;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Moves meetings that ended more than EndBuffer minutes ago from the live table to the
    /// archive, where DeleteOldArchivedData later purges them. A meeting whose VMR is provisioned
    /// and not yet deprovisioned stays until ProvisioningThread has deprovisioned it.
    /// </summary>
    public class ArchiveThread : RunAsThread
    {
        private readonly ILogger<ArchiveThread> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;
        private readonly RequestRestartService _requestRestartService;

        public ArchiveThread(ILogger<ArchiveThread> logger, ApplicationSettings applicationSettings, ScheduledMeetingRepository scheduledMeetingRepository, RequestRestartService requestRestartService)
            : base(logger, nameof(ArchiveThread), (int)TimeSpan.FromMinutes(10).TotalSeconds)
        {
            _logger = logger;
            _appSettings = applicationSettings;
            _scheduledMeetingRepository = scheduledMeetingRepository;
            _requestRestartService = requestRestartService;
        }

        public override void WorkerLoop()
        {
            if (_requestRestartService.IsRestartRequested)
            {
                return;
            }

            // EndBuffer counts minutes back from now: EndBuffer 30 at 12:00 UTC passes 11:30 UTC
            // as the cutoff. The filter drops only meetings with VMRProvisioned true and
            // VMRDeProvisioned false, so a never-provisioned meeting passes.
            var endedMeetings = _scheduledMeetingRepository.GetEndedMeetings(DateTime.UtcNow.AddMinutes(-1 * _appSettings.EndBuffer))
                .Where(x => !(x.VMRProvisioned && !x.VMRDeProvisioned))
                .ToList();

            foreach (var scheduledMeeting in endedMeetings)
            {
                // Checked again per meeting so a long batch yields to a restart; meetings not
                // reached stay for a later pass.
                if (_requestRestartService.IsRestartRequested)
                {
                    return;
                }

                // A failing meeting is logged and skipped so the rest of the batch is still
                // archived.
                try
                {
                    _scheduledMeetingRepository.Delete(scheduledMeeting.Id.ToString(), true);
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, $"Could not archive meeting {scheduledMeeting.Id}");
                }
            }

            // The count is of meetings selected, including any whose archiving failed.
            if (endedMeetings.Count > 0)
            {
                _logger.JalviviaInformation($"Archived {endedMeetings.Count} ended meetings");
            }
        }
    }
}
