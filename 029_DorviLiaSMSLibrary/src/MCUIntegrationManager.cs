/*
 * Maps each kind of MCU to the manager that talks to it, and uses that mapping to check
 * connectivity. The main constructor builds a two-entry map, CMS and Pexip, whose managers share
 * the application settings; the second constructor takes a ready-made map instead. Lookup by ID
 * resolves the configuration through the settings, then its MCU type, then the map entry.
 * ConnectToMCU picks the manager this way, runs a shallow connection test and logs the outcome.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;

namespace DorviLia.SMS.Library
{
    public class MCUIntegrationManager: IMCUIntegrationManager
    {
        private ILogger<MCUIntegrationManager> _logger { get; }
        /// <summary>
        /// Holds one manager per MCU type; set only in a constructor and only read afterward.
        /// </summary>
        private Dictionary <MCUType, IMCUManager> mcuManagers;
        ApplicationSettings AppSettings { get; }

        public MCUIntegrationManager(ILogger<MCUIntegrationManager> logger, ILogger<AcanoIntegrationManager> loggerAcanoIntegrationManager, ILogger<PexipIntegrationManager> loggerPexipIntegrationManager, ApplicationSettings appSettings, IOBTPEndpointManager obtpEndpointManager)
        {
            _logger = logger;
            AppSettings = appSettings;
            mcuManagers = new Dictionary<MCUType, IMCUManager>
            {
                { MCUType.CMS, new AcanoIntegrationManager(loggerAcanoIntegrationManager, AppSettings) },
                { MCUType.Pexip, new PexipIntegrationManager(loggerPexipIntegrationManager, AppSettings)}
            };
        }

        /// <summary>
        /// For unit testing only
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="appSettings"></param>
        /// <param name="mcuManagers"></param>
        public MCUIntegrationManager(ILogger<MCUIntegrationManager> logger, ApplicationSettings appSettings, Dictionary<MCUType,IMCUManager> mcuManagers)
        {
            _logger = logger;
            AppSettings = appSettings;
            this.mcuManagers = mcuManagers;
        }

        public IMCUManager GetMCUManager(MCUType mcuType)
        {
            IMCUManager value;
            if (mcuManagers.TryGetValue(mcuType, out value) == true)
            {
                return value;
            }
            // Reached when the type has no entry; under the main constructor that is any type
            // other than CMS or Pexip.
            throw new ArgumentException();
        }
        public IMCUManager GetMCUManager(string mcuId)
        {
            // The ID is resolved to its configuration first, so the dispatch then depends on that
            // configuration's MCU type.
            MCUConfig mcu = AppSettings.GetMCU(mcuId);
            return GetMCUManager(mcu);
        }
        public IMCUManager GetMCUManager(MCUConfig mcu)
        {
            return GetMCUManager(mcu.MCUType);
        }

        /// <summary>
        /// Connect to the MCU
        /// </summary>
        /// <param name="mcu"></param>
        /// <returns></returns>
        public bool ConnectToMCU(MCUConfig mcu)
        {
            string? mcuVersion, errormsg;
            // An unsupported MCU type throws from the lookup here rather than returning false.
            if (GetMCUManager(mcu).TestConnection(mcu, out mcuVersion, out errormsg, deepTestMode: false) == true)
            {
                _logger.JalviviaInformation("Connected to " + GetMCUName(mcu.MCUType) + " with version " + mcuVersion);
                return true;
            }
            _logger.JalviviaError("Could not establish connection with MCU " + mcu.Hostname + ". " + errormsg);
            return false;
        }

        private string GetMCUName(MCUType mcuType)
        {
            switch (mcuType)
            {
                case MCUType.CMS:
                    return "CMS MCU";
                case MCUType.Pexip:
                    return "Pexip MCU";
                default:
                    // Fallback label for types without a specific name, so logging never fails on
                    // a new type.
                    return "MCU";
            }
        }
    }
}
