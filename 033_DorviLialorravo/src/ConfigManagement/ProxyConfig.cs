/*
 * Listener settings for a proxy server: address, a port stored as a string, username and password.
 * Pass all four to the constructor, or use the empty constructor and set the properties one by
 * one.
 */
namespace DorviLia.lorravo.ConfigManagement
{
    public class ProxyConfig : IListenerConfig
    {
        public ProxyConfig(
            string serverAddress,
            string serverPort,
            string username,
            string password)
        {
            ServerAddress = serverAddress;
            ServerPort = serverPort;
            Username = username;
            Password = password;
        }

        public ProxyConfig() { }


        public string ServerAddress { get; set; }
        public string ServerPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
