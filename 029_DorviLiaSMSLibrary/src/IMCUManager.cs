/*
 * Operations on one conferencing bridge: provisioning and removing a meeting's virtual room,
 * dialling out, disconnecting and polling participants, messaging and testing the connection.
 * ProvisionVMR and TestConnection give extra results through out parameters.
 */
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IMCUManager
	{
		ApplicationSettings applicationSettings { get; set; }
		string ProvisionVMR(ScheduledMeeting meeting, out string vmrName);
		bool DeprovisionVMR(ScheduledMeeting meeting);
		string Dialout(ScheduledMeeting meeting, EndpointHardware ep, string name);
		bool disconnectCall(ScheduledMeeting scheduledMeeting, ScheduledParticipant scheduledParticipant, ParticipantDialInfo dialInfo);
		ScheduledParticipantStateEnum GetParticipantStatus(ScheduledMeeting scheduledMeeting, ScheduledParticipant participant, ParticipantDialInfo dialInfo);
		bool TestConnection(MCUConfig mcu, out string versionInfo, out string errorMessage, bool deepTestMode = false);
		bool sendMessage(ScheduledMeeting scheduledMeeting, string message);
	}
}
