using System.Text.RegularExpressions;

namespace DorviLia.SMS.Library
{
    // Reference: Polycom RealPresence Resource Manager System Operations Guide version 8.7
    // Page 109 of https://polycom.my.salesforce.com/sfc/p/#700000003F4y/a/3A00000027I7/bQs_X9Uo_s5Ne8n7bA663v7IuOFnuyqXws7djGYTGRE
    // Not comprehensive but the salient sections are documented below.  New feature development will involve taking a look at the module, testing with a Polycom room,
    // and updating the body as necessary.  Recommend that all body insertion use the verifyBody logic so that tokens exist in a clear way and are cleanly extractible, otherwise failure cases
    // can easily develop where extraneous information is incorrectly identified as tokens and create compatibility issues thus denying people access to CMA5000-managed video conferencing devices.
    class PolycomOBTPEndpointManager
    {
        /// <summary>
        /// A null body is treated as empty. The markers and the token are removed, but the
        /// surrounding line breaks stay.
        /// </summary>
        public static string RemoveToken(string body)
        {
            if (body == null)
            {
                body = string.Empty;
            }
            Match match = Regex.Match(body, @"(--=BEGIN POLYCOM VMR ENCODED TOKEN=--)\S*\s*(.*)\S*\s*(--=END POLYCOM VMR ENCODED TOKEN=--)");
            // Replace removes every occurrence of the matched capsule text, not only the first
            // one.
            return match.Success ? body.Replace(match.Value, "") : body;
        }
    }
}
