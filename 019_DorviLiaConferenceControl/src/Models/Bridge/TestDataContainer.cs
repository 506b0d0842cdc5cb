using System.Collections.Generic;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;

namespace SynergyGatsby.Jalapeno
{
    /// <summary>
    /// The scheduled meetings that the "test" bridge starts and ends as their times come; they are
    /// held in memory and filled by whoever drives the test bridge.
    /// </summary>
    public static class TestDataContainer
    {
        public static List<SynergyControlMeeting> ScheduledMeetings { get; } = new List<SynergyControlMeeting>();
    }
}
