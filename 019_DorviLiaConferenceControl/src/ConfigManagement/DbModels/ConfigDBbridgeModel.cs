using System.Collections.Generic;

namespace DorviLia.Config.Library.DbModels
{
    /// <summary>
    /// One stored connection of config id 17, as ConfigAdapter reads it: a bridge (ApiIntegration
    /// lists 7) and/or the Webex connection. Password is the stored cipher.
    /// </summary>
    public class ConfigDBbridgeModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ConnectionType { get; set; }
        public bool Enabled { get; set; }
        public List<int> ApiIntegration { get; set; } = new List<int>();
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConferenceAndProxyNode { get; set; }
        public string WebexClientId { get; set; }
        public string WebexClientSecret { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// The licence API key of config id 1000.
    /// </summary>
    public class ConfigLicenseAPIkeyModel
    {
        public string ApiKey { get; set; }
    }
}
