/*
 * Dial-out mode codes held as strings, matched by value against DialOption text in
 * VideoSystemConnectivityMapper.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class DialOutOptions
	{
		public const string One_Button_to_Push = "1";
		public const string Dial_Out = "2";
		public const string None = "3";
		public const string Poly_One_Touch_Dial = "4";
		public const string Cisco_Hybrid_Calendar_Coexistence = "5";
	}
}
