/*
 * Address of a video system for one protocol, with an update time. Its strings share the
 * 2048-character limit and the StigInputValidation attribute.
 */
using DorviLia.Validation;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
	public class VideoSystemIp
	{
		[System.ComponentModel.DataAnnotations.StringLength(2048), StigInputValidation]
		public string VideoSystemId { get; set; }
		[System.ComponentModel.DataAnnotations.StringLength(2048), StigInputValidation]
		public string Protocol { get; set; }
		[System.ComponentModel.DataAnnotations.StringLength(2048), StigInputValidation]
		public string IpAddress { get; set; }
		public DateTime Updated { get; set; }
	}
}
