/*
 * Builds an optional System.Net.WebProxy from a stored proxy address, port and optional login;
 * GetWebproxy returns null unless both address and port hold non-blank text.
 */
using System;
using System.Net;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    public class ApplicationProxySettings
    {
        public ApplicationProxySettings()
        {
        }

        public ApplicationProxySettings(string address, string port, string username, string password){
            this.ServerAddress = address;
            this.ServerPort = port;
            this.ServerUsername = username;
            this.ServerPassword = password;
        }

        public string ServerAddress { get; set; }

        public string ServerPort { get; set; }

        public string ServerUsername { get; set; }

        public string ServerPassword { get; set; }

        public WebProxy GetWebproxy()
        {
            if (!string.IsNullOrWhiteSpace(this.ServerAddress) && !string.IsNullOrWhiteSpace(this.ServerPort))
            {
                var webProxy = new WebProxy(new Uri(this.ServerAddress + ":" + this.ServerPort));

                // Credentials are attached only when a username is given, and the password is
                // passed as it is, even if null.
                if (!string.IsNullOrEmpty(this.ServerUsername))
                {
                    webProxy.Credentials = new NetworkCredential(this.ServerUsername, this.ServerPassword);
                }

                return webProxy;
            }

            return null;
        }
    }
}
