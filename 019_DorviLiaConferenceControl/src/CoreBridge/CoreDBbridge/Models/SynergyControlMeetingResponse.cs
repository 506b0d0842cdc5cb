/*
 * Holds a meeting list with total and returned counts; Save sets returnedobjects to the current
 * number of meetings.
 */
using System.Collections.Generic;

namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models
{
    public class SynergyControlMeetingResponse
    {
        public int totalobjects;
        public int returnedobjects;
        public List<SynergyControlMeeting> meetings = new List<SynergyControlMeeting>();

        public void Save()
        {
            returnedobjects = meetings.Count;
        }
    }
}
