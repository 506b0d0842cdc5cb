/*
 * Protocol codes stored as string constants, for example "1" for SIP and "5" for NONE.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class Protocols
	{
		public const string SIP = "1";
		public const string MISSIP = "2";
		public const string H323 = "3";
		public const string RTMP = "4";
		public const string NONE = "5";
	}
}
