/*
 * Reduces a list of recorded call states to one end-reason name, produced by the enum's ToString.
 * The string overload splits a comma-separated list with trimmed entries and passes it to the list
 * overload. That overload matches exact, case-sensitive state names and checks them in a fixed
 * priority, so where a state sits in the list never matters.
 */
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.Library;

public class CallsessionEndreasonConcluder
{
    public string ConcludeEndreason(string callstatesCommaseparated, bool containerWasRunningAfterEnded = false)
    {
        // An empty string splits into one empty entry, so it yields
        // REJECTED_CONNECTED_TO_MEETINGSERVICE_NOT_SEEN, not REJECTED_NO_CALLSTATES_FOUND.
        List<string> callstates = callstatesCommaseparated.Split(',', StringSplitOptions.TrimEntries).ToList();
        return ConcludeEndreason(callstates, containerWasRunningAfterEnded);
    }

    public string ConcludeEndreason(List<string> callstates, bool containerWasRunningAfterEnded = false)
    {
        if (callstates.Count == 0)
            return GatewaycallEndreasonEnum.REJECTED_NO_CALLSTATES_FOUND.ToString();

        bool waitingInLobby = callstates.Contains("WaitingInALobbyToBeLetIn");
        bool selectorsInLobbyNotFound = callstates.Contains("SelectorsInLobbyNotFound");
        bool connectedToMeetingService = callstates.Contains("ConnectedToMeetingService");
        // SelectorsInLobbyNotFound also counts as failed, so
        // 'ConnectedToMeetingService,SelectorsInLobbyNotFound' gives OK_WITH_ISSUES.
        bool failed = callstates.Exists(cs => cs == "Failed" || cs == "SelectorsInLobbyNotFound");
        bool wasIgnoredAsItWasAnAttempt = callstates.Exists(cs => cs == "REFERRING_CALL");
        bool hostInAnotherCall = callstates.Contains("HOST_IN_ANOTHER_CALL");

        // This is checked first, so a referring call outranks every rejection below.
        if (wasIgnoredAsItWasAnAttempt)
        {
            if (failed)
                return GatewaycallEndreasonEnum.OK_WITH_ISSUES.ToString();
            return GatewaycallEndreasonEnum.OK.ToString();
        }
        if (connectedToMeetingService)
        {
            if (failed)
                return GatewaycallEndreasonEnum.OK_WITH_ISSUES.ToString();
            return GatewaycallEndreasonEnum.OK.ToString();
        }
        if (selectorsInLobbyNotFound)
        {
            return GatewaycallEndreasonEnum.REJECTED_ENTER_MEETING_SELECTORS_NOT_FOUND.ToString();
        }
        if (hostInAnotherCall)
        {
            return GatewaycallEndreasonEnum.REJECTED_ENTER_MEETING_HOST_IN_ANOTHER_CALL.ToString();
        }
        if (waitingInLobby)
        {
            if (failed)
                return GatewaycallEndreasonEnum.OK_WITH_ISSUES.ToString();
            return GatewaycallEndreasonEnum.OK.ToString();
        }


        // Reached when none of the five recognised states appear, for example when the list holds
        // only 'Failed'.
        return GatewaycallEndreasonEnum.REJECTED_CONNECTED_TO_MEETINGSERVICE_NOT_SEEN.ToString();

    }
}
