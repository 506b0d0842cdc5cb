/*
 * Holds an activation result whose property names match those on WebexConnectionv2 and
 * webexClientSecret.
 */
namespace DorviLia.Config.Library.Models
{
    public class Webex2ActivationResponse
    {
        public string refreshToken { get; set; }
        public string appUrl { get; set; }
        public string region { get; set; }
        public int manifestVersion { get; set; } = 0;
        public string webexClientSecret { get; set; }
    }
}
