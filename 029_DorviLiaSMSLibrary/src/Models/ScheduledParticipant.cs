/*
 * Represents one configured room taking part in a scheduled meeting, with its own time window,
 * title and gateway flags, plus one ParticipantDialInfo per video system of its endpoint. The
 * endpoint constructor fills the fields and seeds DialInfo, and SyncParticipantDialInfoWithConfig
 * later reconciles DialInfo with configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.SMS.Library.Models
{
    public class ScheduledParticipant
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string uniqueId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string MeetingTitle { get; set; }

        public int RoomSize { get; set; }

        public List<ParticipantDialInfo> DialInfo { get; set; } = new List<ParticipantDialInfo>();

        public bool IncompatibilityChecked { get; set; } = false;

        public bool NeedsGateway { get; set; } = false;

        public bool GatewayProvisioningFailed { get; set; } = false;

        public string GatewayId { get; set; }



        /// <summary>
        /// Leaves DialInfo empty and EmailAddress null.
        /// </summary>
        public ScheduledParticipant()
        {
        }

        public ScheduledParticipant(Endpoint endpoint, string UniqueId, DateTime starttime, DateTime endtime, string meetingtitle, int roomsize)
        {
            this.DisplayName = endpoint.Name;
            this.EmailAddress = endpoint.Alias;
            this.uniqueId = UniqueId;
            this.StartTime = starttime;
            this.EndTime = endtime;
            this.MeetingTitle = meetingtitle;
            this.RoomSize = roomsize;
            this.SyncParticipantDialInfoWithConfig(endpoint);
        }

        /// <summary>
        /// Adds an entry for each new video system id and drops entries whose id the endpoint no
        /// longer lists. Existing entries keep their dial state, and a null endpoint leaves
        /// DialInfo unchanged.
        /// </summary>
        public void SyncParticipantDialInfoWithConfig(Endpoint ep)
        {
            if (ep != null)
            {
                // Video systems are matched by VideoSystemId using plain string equality, so case
                // differences count.
                var missingVideoSystems = ep.VideoSystems.Where(x => !DialInfo.Any(y => y.VideoSystemId == x.VideoSystemId));
                var removedVideoSystems = DialInfo.Where(x => !ep.VideoSystems.Any(y => y.VideoSystemId == x.VideoSystemId));

                foreach (var videosystem in missingVideoSystems)
                {
                    DialInfo.Add(new ParticipantDialInfo(videosystem.VideoSystemId));
                }

                DialInfo.RemoveAll(x => removedVideoSystems.Any(y => y.VideoSystemId == x.VideoSystemId));

            }
        }
    }
}
