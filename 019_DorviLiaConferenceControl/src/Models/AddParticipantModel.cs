using Newtonsoft.Json;

namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// This class should contain all the neccesary parameters to allow for calling collect the correct info
    /// </summary>
    public class AddParticipantModel
    {
        /// <summary>
        /// All four values are plain strings; this model neither parses nor checks them.
        /// </summary>
        public string Uri { get; set; }
        public string Node { get; set; }
        public string Bandwidth { get; set; }
        public string Protocol { get; set; }
    }
}
