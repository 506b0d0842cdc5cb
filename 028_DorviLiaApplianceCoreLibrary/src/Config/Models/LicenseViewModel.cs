namespace DorviLia.Appliance.Core.Library.Config.Models {
	/// <summary>
	/// The JOIN licence setting (ConfigIds.JoinLicense): the licence server API key, and whether
	/// the licence is a Suite CCW one.
	/// </summary>
	public class LicenseViewModel {
		public string ApiKey { get; set; }
		public bool SuiteCcw { get; set; }
	}
}
