/*
 * Builds the version 1.0 response to a get-gateway request, filling the shared header from a
 * status enum and carrying the gateway's address and meeting details in Resource.
 */
using System;
using static DorviLia.FC.Library.Apis.ResourceManager.Gateway.CallStatusEnums;

namespace DorviLia.FC.Library.Apis.ResourceManager.Gateway.Messages;

public class OutputGetWebrtcGateway : OutputBaseClass
{
	public OutputGetWebrtcGateway(GatewayGetStatusEnum status = GatewayGetStatusEnum.Ok, string? requestedVersion = null, string? statusDescription = null)
		: base("1.0", requestedVersion)
	{
		// StatusCode holds the enum's numeric value and StatusName its member name, so both
		// describe the same status.
		Header.StatusCode = Convert.ToInt32(status);
		Header.StatusName = status.ToString();
		Header.StatusDescription = statusDescription;
	}

	public ResourceInfo Resource { get; set; }

	public class ResourceInfo
	{
		public string Ip { get; set; }
		public string? Hostname { get; init; }

		public int Port { get; set; }
		public string MeetingId { get; set; }
		public string? ContactHost { get; set; }

		/// <summary>
		/// Hostname and ContactHost are left out, and a null Ip prints as NULL, e.g. Ip null, Port
		/// 8443, MeetingId m1 gives "Host=NULL:8443, MeetingId=m1".
		/// </summary>
		public override string ToString()
		{
			return $"Host={Ip ?? "NULL"}:{Port}, MeetingId={MeetingId}";
		}
	}
}
