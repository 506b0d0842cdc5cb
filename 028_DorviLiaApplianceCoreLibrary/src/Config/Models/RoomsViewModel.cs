namespace DorviLia.Appliance.Core.Library.Config.Models {
	/// <summary>
	/// One meeting room of the Rooms setting: its calendar address and the video systems, sensors,
	/// VMR pool and debooking policy tied to it.
	/// </summary>
	public class RoomsViewModel {
		public string UniqueId { get; set; }
		public string Name { get; set; }
		public string Address { get; set; }
		public bool Enabled { get; set; }
		public bool LobbyBypass { get; set; }
		public string VmrPoolId { get; set; }
		public string SotDebookingPolicyId { get; set; }
		public List<string> SensorIds { get; set; } = new List<string>();
		public List<string> VideoSytemsIds { get; set; } = new List<string>();
	}
}
