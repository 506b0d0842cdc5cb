/*
 * Holds two video system settings; the Range attribute limits PushTlsVerify to 0, 1 or 2.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.SourceGenerator;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.Config.Library.Models.V2
{
	public class CiscoVideoSystemsConfig
	{
		public bool PreserveExistingBookings { get; set; }

		[Range(0, 2)]
		public int PushTlsVerify { get; set; }
	}
}
