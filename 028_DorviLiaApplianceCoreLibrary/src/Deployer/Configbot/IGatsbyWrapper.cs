/*
 * Declares a licensing wrapper that takes an API key with domains, an offline license, a proxy and
 * usage values, then reads the license and sends usage reports.
 */
using System.Net;
using DorviLia.DalroTra.Models;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot;

public interface IGatsbyWrapper
{
    string APIKey { get; }
    void SetAPIKeyAndDomains(string apikey, string domains);

    void SetOfflineLicense(string licensechipper);

    void SetProxy(WebProxy proxy);

    void SetLicenseUsage(string key, string value);

    DorviLiaLicense GetDorviLiaLicense();

    bool SendUsageReports(List<UsageReportItem> usageReports);
}
