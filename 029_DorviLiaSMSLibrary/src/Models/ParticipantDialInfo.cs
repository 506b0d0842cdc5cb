/*
 * Holds the dialing state for one video system of a participant: connection state, the OBTP push
 * and verify flags, the last dial attempt and the dial-out id.
 */
namespace DorviLia.SMS.Library.Models
{
    public class ParticipantDialInfo
    {
        public string VideoSystemId { get; set; }

        public ScheduledParticipantStateEnum state { get; set; } = ScheduledParticipantStateEnum.Disconnected;

        public bool OBTPMessagePushed { get; set; } = false;

        public bool OBTPMessageVerified { get; set; } = false;

        /// <summary>
        /// Stays DateTime.MinValue until a dial attempt time is stored.
        /// </summary>
        public System.DateTime lastDialAttempt { get; set; } = System.DateTime.MinValue;

        public string DialOutUniqueId { get; set; }

        public ParticipantDialInfo(string videoSystemId)
        {
            VideoSystemId = videoSystemId;
        }
    }
}
