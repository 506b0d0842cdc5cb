/*
 * Per-feature macro switches with camelCase JSON names. Every switch is a plain bool, so a key
 * missing from the JSON reads as false.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class VideosystemMacros
	{
		[JsonProperty("inRoomBooking")]
		public bool InRoomBooking { get; set; }
		[JsonProperty("autoDial")]
		public bool AutoDial { get; set; }
		[JsonProperty("connectControl")]
		public bool ConnectControl { get; set; }
		[JsonProperty("joinById")]
		public bool JoinById { get; set; }
		[JsonProperty("sipB2BUserAgent")]
		public bool SipB2BUserAgent { get; set; }
		[JsonProperty("dualScreens")]
		public bool DualScreens { get; set; }
		[JsonProperty("connectDualScreenFeature")]
		public bool ConnectDualScreenFeature { get; set; }
		[JsonProperty("connectAlwaysDualScreenFeature")]
		public bool ConnectAlwaysDualScreenFeature { get; set; }
		[JsonProperty("goMacro")]
		public bool GoMacro { get; set; }
		/// <summary>
		/// The three JoinByIdPwd switches are independent per service name, so each one must be set
		/// on its own.
		/// </summary>
		[JsonProperty("joinByIdPwdTeams")]
		public bool JoinByIdPwdTeams { get; set; }
		[JsonProperty("joinByIdPwdGoogle")]
		public bool JoinByIdPwdGoogle { get; set; }
		[JsonProperty("joinByIdPwdZoom")]
		public bool JoinByIdPwdZoom { get; set; }
	}
}
