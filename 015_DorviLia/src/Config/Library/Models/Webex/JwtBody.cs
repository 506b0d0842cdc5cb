/*
 * Holds a JWT payload with app, org, region, scope and refresh-token details. sub, iat and jti use
 * the registered JWT claim names.
 */
using Newtonsoft.Json;
using System;

namespace DorviLia.Config.Library.Models.Webex
{
    public class JwtBody
    {
        public string sub { get; set; }
        public string oauthUrl { get; set; }
        public string orgName { get; set; }
        public string appUrl { get; set; }
        public string appId { get; set; }
        public DateTime expiryTime { get; set; }
        public string action { get; set; }
        public string webexapisBaseUrl { get; set; }
        public string scopes { get; set; }
        public string region { get; set; }
        /// <summary>
        /// An int holding the issued-at time as a numeric date in seconds.
        /// </summary>
        public int iat { get; set; }
        public string jti { get; set; }
        public string refreshToken { get; set; }
        public string xapiAccess { get; set; }
    }
}
