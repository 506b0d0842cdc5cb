/*
 * Reports whether STIG mode is on by reading the STIG_MODE_ENABLED environment variable afresh on
 * every call, so a change at runtime takes effect.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

public class StigHelper : IStigHelper
{
    public bool IsStigModeEnabled()
    {
        return EnvironmentVariable.GetBool("STIG_MODE_ENABLED");
    }
}
