using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Models;

namespace DorviLia.DalroTra.Client
{
    /// <summary>
    /// Parses and validates license keys 
    /// </summary>
    public class GatsbyLicenseParser(ILogger logger)
    {
        /// <summary>
        /// Tries to parse a license with both upper and lower case MAC-adress for backwards compatibility.
        /// 
        /// If machineid is not supplied it figures it out
        /// </summary>
        public DorviLiaLicense? ParseLicense(string license, string machineId = null)
        {
            try
            {
                if (string.IsNullOrEmpty(machineId))
                {
                    machineId = GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();
                }
                if (string.IsNullOrEmpty(license))
                {
                    throw new Exception("No license to parse");
                }

                DorviLiaLicense obj;
                try
                {
                    //The license format was changed and normally a valid license should work both with mac-address in upper or lower case
                    //Not sure if the calling code is case insensitive so try both to not break anything
                    obj = new DorviLiaLicense(new DefaultSeedGen(), new StaticID(machineId.ToUpper()), new DecryptFactory(), license);
                }
                catch (Exception)
                {
                    obj = new DorviLiaLicense(new DefaultSeedGen(), new StaticID(machineId.ToLower()), new DecryptFactory(), license);
                }
                return obj;
            }
            catch (Exception ex)
            {
                logger.JalviviaError($"Problem parsing license. MachineId {machineId} {ex.Message}");
                return null;
            }
        }
    }
}
