/*
 * Participant list plus a TotalCount set separately, so it may differ from the list's length.
 */
using System.Collections.Generic;

namespace DorviLia.ConferenceControl.Models
{
    public class ParticipantResult
    {
        public int TotalCount { get; set; }
        public List<ParticipantViewModel> Participants { get; set; }
    }
}
