/*
 * Manufacturer codes held as strings; VideoSystemViewModel.Type stores one of them.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class VideoSystemTypes
	{
		public const string Cisco = "1";
		public const string Polycom = "2";
		public const string Other = "3";
	}
}
