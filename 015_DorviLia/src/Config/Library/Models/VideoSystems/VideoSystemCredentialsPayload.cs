/*
 * Carries a video system IP address, username and password, plus the inherited proxy block.
 */
using DorviLia.Config.Library.Models;

namespace DorviLia.Config.Library.Models.VideoSystems
{
    public class VideoSystemCredentialsPayload : PayloadBase
    {        
        public string IP { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
