/*
 * Requests a license with an API key and version number; domains and proxy are optional arguments.
 */
using System.Net;

namespace DorviLia.Appliance.Core.Library.Config
{
    public interface IGatsbyLicenseService
    {
        GatsbyLicenseRequestResult RequestLicense(string apiKey, string versionNumber, string domains = "",
            WebProxy? proxy = null);
    }
}
