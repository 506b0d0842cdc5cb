/*
 * Holds the version header name and the version number strings. They are const, so callers compile
 * the values in and must be recompiled if one changes.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models
{
    public static class PapiVersionNumberStrings
    {
        public const string VersionHeader = "x-api-version";

        public const string Version10 = "1.0";

        public const string Version20 = "2.0";

        public const string Version21 = "2.1";

        public const string Version30 = "3.0";

        public const string Version40 = "4.0";
    }
}
