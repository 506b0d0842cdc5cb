namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// Json Payload for when requesting device capabilities.
    /// </summary>
    public class WebexDevicecapabilitesPayload : WebexConnectionPayload
    {
        /// <summary>
        /// Ids of the devices to get capabilities for
        /// </summary>
        public string[] DeviceIds { get; set; }
    }
}
