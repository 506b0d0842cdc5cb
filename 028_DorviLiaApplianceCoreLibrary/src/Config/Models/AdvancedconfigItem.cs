namespace DorviLia.Appliance.Core.Library.Config.Models {
	/// <summary>
	/// One advanced config key (Id, e.g. "suite.offlinelicense") and its value (Name).
	/// </summary>
	public class AdvancedconfigItem {
		public string Id { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// True when the value reads "true" or "yes", in any case.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public bool isName_trueYes => Name != null && (Name.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || Name.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase));
	}
}
