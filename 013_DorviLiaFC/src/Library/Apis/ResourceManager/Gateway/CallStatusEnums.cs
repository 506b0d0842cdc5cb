namespace DorviLia.FC.Library.Apis.ResourceManager.Gateway;

/// <summary>
/// Status values of the resource manager's gateway replies. The reply carries the number as
/// Header.StatusCode and the member name as Header.StatusName.
/// </summary>
public static class CallStatusEnums
{
	/// <summary>
	/// Ready is 0: the resource manager takes status code 0 as the one success of a gateway request.
	/// </summary>
	public enum GatewayGetStatusEnum
	{
		Ready = 0,
		InvalidInput = 1,
		InternalError = 2,
		InternalError_TenantForCallNotFound = 3,
		Rejected_MissingMeetingUri = 4,
		Rejected_TimedOut = 5,
		Errored_SipCancelled = 6,
		SipAttack_RoutingRuleNotMatched = 7,
		Ok = 100
	}

	public enum GatewayCancelStatusEnum
	{
		CancelAccepted = 0,
		InvalidCancelInput = 1
	}
}
