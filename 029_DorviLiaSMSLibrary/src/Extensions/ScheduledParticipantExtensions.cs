/*
 * Joins the display names of a participant list into one string separated by comma and space, in
 * list order.
 */
using System.Collections.Generic;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Extensions
{
    public static class ScheduledParticipantExtensions
    {
        public static string DisplayNameToCommaSeparatedList(this List<ScheduledParticipant> participants)
        {
            var participantList = new List<string>();
            foreach (var participant in participants)
            {
                participantList.Add(participant.DisplayName);
            }
            // An empty list gives an empty string, and a null DisplayName becomes an empty entry,
            // e.g. "A, , B".
            return string.Join(", ", participantList);
        }
    }
}
