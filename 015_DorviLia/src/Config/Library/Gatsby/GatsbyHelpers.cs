/*
 * Builds a GatsbyClient pointed at a fixed licensing server URI, optionally with an API key. It
 * passes that URI to LogOutboundIp before handing the client back to the caller.
 */
using Microsoft.Extensions.Logging;
using System;
using DorviLia.Core.Library;
using DorviLia.DalroTra.Client;

namespace DorviLia.Config.Library.Gatsby
{
    /// <summary>
    /// Gatsby Client
    /// </summary>
    public static class GatsbyHelpers
    {
        /// <summary>
        /// Server URI to gatsby licensing
        /// </summary>
        private const String serverUri = "https://licensing.example/gatsby/api/v3/";


        /// <summary>
        /// Each method returns a fixed literal string.
        /// </summary>
        private class DotNetCoreVersion
        {
            public String GetReleaseVariant()
            {
                return "TRIAL";
            }

            public String GetSoftwareKey()
            {
                return "JOIN";
            }

            public String GetSourceControlRevision()
            {
                return "SOMETHING";
            }



            public String GetVersion()
            {
                return "1.0";
            }
        }
        /// <summary>
        /// Create Gatsby Client
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="apikey"></param>
        /// <returns></returns>
        public static GatsbyClient CreateGatsbyClient(ILogger logger, String apikey = "")
        {
            // The API key is an empty string when the caller gives none.
            var client = new GatsbyClient(new Uri(serverUri), apikey, logger, false);
            // Called with the same fixed server URI that the client was built with.
            LogOutboundIp.Log(serverUri);            
            return client;
        }
    }
}
