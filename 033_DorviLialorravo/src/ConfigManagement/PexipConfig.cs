/*
 * Listener settings for Pexip: a URL with a username and a password.
 */
namespace DorviLia.lorravo.ConfigManagement
{
    public class PexipConfig : IListenerConfig
    {
        public PexipConfig() { }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
