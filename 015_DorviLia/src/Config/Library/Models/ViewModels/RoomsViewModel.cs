namespace DorviLia.Config.Library.Models.ViewModels
{
    /// <summary>
    /// A room of the Rooms config row: its calendar address, sensors, VMR pool and video systems.
    /// </summary>
    public class RoomsViewModel
    {
        public string UniqueId { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public List<string> SensorIds { get; set; }

        public bool Enabled { get; set; }

        public string VmrPoolId { get; set; }

        public List<string> VideoSytemsIds { get; set; }
    }
}
