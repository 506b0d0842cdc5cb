/*
 * Matches the JSON Web Key Set shape, a "keys" array of keys with the standard parameter names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.Webex
{
    public class JwtPublicKeys
    {
        public List<JwtPublicKey> keys { get; set; }
    }

    public class JwtPublicKey
    {
        public string kty { get; set; }
        public string use { get; set; }
        public string crv { get; set; }
        public string kid { get; set; }
        public List<string> key_ops { get; set; }
        /// <summary>
        /// crv, x and y are the elliptic-curve key parameters.
        /// </summary>
        public string x { get; set; }
        public string y { get; set; }
        public string alg { get; set; }
    }
}
