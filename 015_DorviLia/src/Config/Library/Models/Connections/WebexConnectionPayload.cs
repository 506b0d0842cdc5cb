namespace DorviLia.Config.Library.Models.Connections
{
    /// <summary>
    /// Payload for when testing connection.
    /// </summary>
    public class WebexConnectionPayload : PayloadBase
    {
        /// <summary>
        /// Webex Connection
        /// </summary>
        public ViewModels.WebexConnection Connection { get; set; }
    }
}
