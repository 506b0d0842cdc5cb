
/*
 * Translates between a video system's connectivity type and its stored dial-option code, in both
 * directions. ToDialOption picks a code from connectivity type, manufacturer code and endpoint
 * type, and it throws when no code fits. FromDialOption reverses that mapping but returns null
 * instead of throwing. FromConfiguration prefers a non-empty DialOption and only falls back to the
 * ConnectivityType property when DialOption is null or empty.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public static class VideoSystemConnectivityMapper
	{
		public static string ToDialOption(VideoSystemViewModel videoSystem)
		{
			// A null ConnectivityType is rejected here because the overload below takes a
			// non-nullable value.
			if (!videoSystem.ConnectivityType.HasValue)
			{
				throw new ArgumentException("Connectivity type is required", nameof(videoSystem));
			}

			return ToDialOption(
				videoSystem.ConnectivityType.Value,
				videoSystem.Type,
				videoSystem.EndpointType,
				videoSystem.DialOption);
		}

		public static string ToDialOption(VideoSystemConnectivityType connectivityType, string manufacturer, EndpointTypes endpointType, string? currentDialOption = null)
		{
			// Arms are tried top to bottom, so ClickToJoin is accepted only for the three listed
			// manufacturer and endpoint pairs. For example, ClickToJoin with Polycom and
			// C_Series_CE falls through to the throw. For RoomOs, an existing hybrid-calendar code
			// is kept instead of being reset to one-button.
			string dialOption = (connectivityType, manufacturer, endpointType) switch
			{
				( VideoSystemConnectivityType.ClickToJoin, VideoSystemTypes.Cisco, EndpointTypes.C_Series_CE ) => DialOutOptions.One_Button_to_Push,
				( VideoSystemConnectivityType.ClickToJoin, VideoSystemTypes.Cisco, EndpointTypes.RoomOs ) => (currentDialOption == DialOutOptions.Cisco_Hybrid_Calendar_Coexistence)
					? DialOutOptions.Cisco_Hybrid_Calendar_Coexistence
					: DialOutOptions.One_Button_to_Push,
				( VideoSystemConnectivityType.ClickToJoin, VideoSystemTypes.Polycom, EndpointTypes.PLCM ) => DialOutOptions.Poly_One_Touch_Dial,
				( VideoSystemConnectivityType.None, _, _ ) => DialOutOptions.None,
				( VideoSystemConnectivityType.DialOut, _, _ ) => DialOutOptions.Dial_Out,
				_ => throw new ArgumentOutOfRangeException(nameof(connectivityType), connectivityType, "Unsupported connectivity type for this device")
			};

			return dialOption;
		}

		public static VideoSystemConnectivityType? FromDialOption(string dialOption, string manufacturer, EndpointTypes endpointType)
		{
			// The hybrid-calendar code also maps back to ClickToJoin, so a round trip that passes
			// that code as currentDialOption returns the same code. Any unlisted combination gives
			// null.
			return (dialOption, manufacturer, endpointType) switch
			{
				( DialOutOptions.One_Button_to_Push, VideoSystemTypes.Cisco, EndpointTypes.C_Series_CE ) => VideoSystemConnectivityType.ClickToJoin,
				( DialOutOptions.One_Button_to_Push, VideoSystemTypes.Cisco, EndpointTypes.RoomOs ) => VideoSystemConnectivityType.ClickToJoin,
				( DialOutOptions.Poly_One_Touch_Dial, VideoSystemTypes.Polycom, EndpointTypes.PLCM ) => VideoSystemConnectivityType.ClickToJoin,
				( DialOutOptions.Cisco_Hybrid_Calendar_Coexistence, VideoSystemTypes.Cisco, EndpointTypes.RoomOs ) => VideoSystemConnectivityType.ClickToJoin,
				( DialOutOptions.None, _, _ ) => VideoSystemConnectivityType.None,
				( DialOutOptions.Dial_Out, _, _ ) => VideoSystemConnectivityType.DialOut,
				_ => null
			};
		}

		public static VideoSystemConnectivityType? FromConfiguration(VideoSystemViewModel videoSystem)
		{
			if (!String.IsNullOrEmpty(videoSystem.DialOption))
			{
				return FromDialOption(videoSystem.DialOption, videoSystem.Type, videoSystem.EndpointType);
			}

			// Enum.IsDefined filters out integers cast into the enum that match no member, which
			// then give null.
			if (videoSystem.ConnectivityType is VideoSystemConnectivityType connectivityType &&
				Enum.IsDefined(typeof(VideoSystemConnectivityType), connectivityType))
			{
				return connectivityType;
			}

			return null;
		}
	}
}
