/*
 * Request parameters for changing the layout of one conference, naming the conference, the layout
 * and the media node and alias it applies to.
 */
using DorviLia.ConferenceControl.Models.Bridge;

namespace DorviLia.ConferenceControl.Models
{
    public class ConferenceLayoutParams
    {
        public string ConferenceId { get; set; }
        public string Layout { get; set; }

        public string ConferenceMediaNode { get; set; }

        public string ConferenceAlias { get; set; }
    }
}
