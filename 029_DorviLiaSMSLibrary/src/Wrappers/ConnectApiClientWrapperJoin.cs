/*
 * Wraps the Connect provisioning API client to create, update and delete a meeting's gateway and
 * to send heartbeats. Every gateway request payload is built from the scheduled meeting: its start
 * and end converted to UTC, its meeting type, URL and entrypoint ID and password. The tenant ID
 * always comes from the first stored provisioning credential, and the cloud ID returned on create
 * comes from that same credential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library.Wrappers;

public class ConnectApiClientWrapperJoin
{
	private readonly Microsoft.Extensions.Logging.ILogger<ConnectApiClientWrapperJoin> _logger;

	private readonly ICredentialsManager _provisioningApiCredentialsManager;

	private readonly IConnectApiClient _papiClient;

	public ConnectApiClientWrapperJoin(Microsoft.Extensions.Logging.ILogger<ConnectApiClientWrapperJoin> logger, ICredentialsManager provisioningApiCredentialsManager, IConnectApiClient papiClient)
	{
		_logger = logger;
		_provisioningApiCredentialsManager = provisioningApiCredentialsManager;
		_papiClient = papiClient;
	}

	/// <summary>
	/// The gateway is created before the cloud ID is read. With no stored credentials,
	/// GetInfoFromCreds returns null, and reading CloudId throws after the create call has already
	/// completed.
	/// </summary>
	public async Task<(string cloudId, GatewayPayloadResponse_v2 gatewayPayloadResponse_v2)> CreateGateway_v2(ScheduledMeeting meeting, (double lat, double lon) endpointLocation)
	{
		GatewayPayloadRequest_v2 gatewayPayloadRequest_v2 = CreateGatewayPayload_v2(meeting);
		GatewayPayloadResponse_v2 item = await _papiClient.CreateGateway_v2_1(gatewayPayloadRequest_v2, endpointLocation);
		return (cloudId: GetInfoFromCreds().CloudId, gatewayPayloadResponse_v2: item);
	}

	/// <summary>
	/// Rebuilds the full payload from the current meeting data and sets the existing gateway ID so
	/// the client updates that gateway.
	/// </summary>
	public async Task<GatewayPayloadResponse_v2> UpdateGateway_v2(ScheduledMeeting meeting, string cloudId, string gatewayId)
	{
		GatewayPayloadRequest_v2 gatewayPayloadRequest_v2 = CreateGatewayPayload_v2(meeting);
		gatewayPayloadRequest_v2.Id = gatewayId;
		return await _papiClient.UpdateGateway_v2(gatewayPayloadRequest_v2);
	}

	/// <summary>
	/// Returns true only when the client replies "OK". Any other reply is logged and returns false.
	/// A 404 HttpRequestException returns false without logging, and all other exceptions propagate
	/// to the caller.
	/// </summary>
	public async Task<bool> DeleteGateway_v2(string cloudId, string gatewayId)
	{
		GatewayPayloadRequest_v2 gatewayPayloadRequest_v2 = new GatewayPayloadRequest_v2
		{
			Id = gatewayId,
			TenantId = _provisioningApiCredentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId
		};
		GatewayPayloadRequest_v2 request = gatewayPayloadRequest_v2;
		try
		{
			if (await _papiClient.DeleteGateway_v2(request) != "OK")
			{
				_logger.JalviviaError("Could not delete gateway with id " + gatewayId, null);
				return false;
			}
		}
		catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
		{
			return false;
		}
		return true;
	}

	public async Task SendHeartbeatToAllProvisioningApis()
	{
		List<Credentials> allPapiCredentials = _provisioningApiCredentialsManager.GetAllPapiCredentials();
		// Calls SendHeartbeat once per stored credential and logs that credential's URL. A failure
		// is logged as a warning and does not stop the remaining iterations.
		foreach (Credentials papiInfo in allPapiCredentials)
		{
			try
			{
				_logger.JalviviaInformation("Sending heartbeat to " + papiInfo.PapiUrl, null);
				await _papiClient.SendHeartbeat();
			}
			catch (Exception ex)
			{
				_logger.JalviviaWarning(ex, "Failed to send heartbeat to " + papiInfo.PapiUrl, null);
			}
		}
	}

	/// <summary>
	/// Returns null when no credentials are stored.
	/// </summary>
	private Credentials GetInfoFromCreds()
	{
		return _provisioningApiCredentialsManager.GetAllPapiCredentials().FirstOrDefault();
	}

	/// <summary>
	/// ToUniversalTime leaves Utc values unchanged and treats Local or Unspecified values as local
	/// time. A missing CoreMeeting or entrypoint leaves MeetingId and MeetingPassword null.
	/// </summary>
	private GatewayPayloadRequest_v2 CreateGatewayPayload_v2(ScheduledMeeting scheduledMeeting)
	{
		return new GatewayPayloadRequest_v2
		{
			PlannedStartAt_utc = scheduledMeeting.meeting.starttime.ToUniversalTime(),
			PlannedEndAt_utc = scheduledMeeting.meeting.endtime.ToUniversalTime(),
			MeetingTypeIdentifier = ConnectMeetingTypeIdentifier.FromBasicMeetingType(scheduledMeeting.BasicMeetingType),
			MeetingURL = scheduledMeeting.URL,
			MeetingId = scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.MeetingId,
			MeetingPassword = scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.MeetingPassword,
			IsExternalOrganizer = scheduledMeeting.IsOrganizerExternal,
			TenantId = _provisioningApiCredentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId
		};
	}
}
