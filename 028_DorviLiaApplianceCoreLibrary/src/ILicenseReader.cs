/*
 * Declares how callers read the current licence and query its options. Most queries come in pairs:
 * one overload takes an explicit DorviLiaLicense and one takes no argument. The current licence
 * can be read synchronously or asynchronously, or as its raw string. SetLicense and
 * ForceReReadFromDatabase are the members that act on the current licence rather than query it.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.Appliance.Core.Library
{
    public interface ILicenseReader
    {
        void SetLicense(DorviLiaLicense license);
        /// <summary>
        /// The raw string may be null, unlike the licence getters.
        /// </summary>
        string? GetCurrentLicenseString();
        Task<DorviLiaLicense> GetCurrentLicenseAsync();
        DorviLiaLicense GetCurrentLicense();
        bool IsValid(DorviLiaLicense license);
        bool IsValid();
        int GetMaxNumberOfEndpoints(DorviLiaLicense license);
        string GetSuiteRegistrar(DorviLiaLicense license);
        bool HasFCOption(DorviLiaLicense license);
        bool HasFCOption();
        string GetGatewayType(DorviLiaLicense license);
        string GetGatewayType();
        List<GatewayCloudUserDetail> GetClouds(DorviLiaLicense license);
        List<GatewayCloudUserDetail> GetClouds();
        SynergyCloudSecurity? GetCloudSecurity(DorviLiaLicense license);
        SynergyCloudSecurity? GetCloudSecurity();
        bool IsConnecthostEnvironment();
        void ForceReReadFromDatabase();
        bool HasSuiteOption(DorviLiaLicense license);
        bool HasSuiteOption();
        /// <summary>
        /// The SynergyLicense is passed by ref and filled from the parsed licence.
        /// </summary>
        void ConvertToLicenseObject(DorviLiaLicense parsedLicense, ref SynergyLicense license);
    }
}
