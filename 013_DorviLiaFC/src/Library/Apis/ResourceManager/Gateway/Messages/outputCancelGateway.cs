/*
 * Builds the version 1.0 response to a cancel-gateway request from a cancel status enum; unlike
 * the get response, the caller must pass a requested version.
 */
using static DorviLia.FC.Library.Apis.ResourceManager.Gateway.CallStatusEnums;
using System;

namespace DorviLia.FC.Library.Apis.ResourceManager.Gateway.Messages;

public class outputCancelGateway : OutputBaseClass
{
	public outputCancelGateway(GatewayCancelStatusEnum status, string requestedVersion, string? statusDescription = null)
		: base("1.0", requestedVersion)
	{
		Header.StatusCode = Convert.ToInt32(status);
		Header.StatusName = status.ToString();
		Header.StatusDescription = statusDescription;
	}
}
