/*
 * Pushes macros and TLS-verify settings to RoomOS endpoints through the Webex cloud client held by
 * WebexCommandWrapper, addressing each device by its WebexDeviceId. Each operation reads
 * webexCommandWrapper.webexCommands at call time, so it uses whatever client the wrapper currently
 * holds, and it blocks the calling thread on the asynchronous Webex call. RemoveMacro and
 * PushTlsVerify add to usage counters before each API request. MacroChanged compares the generated
 * macro with the device's current one to decide whether a push is needed.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;
using System.Collections.Generic;
using System.Threading;

namespace DorviLia.SMS.Library
{
    public class WebexEndpointSettingsPushManager : IEndpointSettingsPushManager
    {
        private readonly ILogger<WebexEndpointSettingsPushManager> _logger;
        private readonly ApplicationSettings appSettings;
        private readonly WebexCommandWrapper webexCommandWrapper;
        private readonly EndpointMacroHelper endpointMacroHelper;
        private readonly UsageTracker usageTracker;
        
        public WebexEndpointSettingsPushManager(
            ILogger<WebexEndpointSettingsPushManager> logger,
            ApplicationSettings appSettings,
            WebexCommandWrapper webexCommandWrapper,
            EndpointMacroHelper endpointMacroHelper,
            UsageTracker usageTracker)
        {
            _logger = logger;
            this.appSettings = appSettings;
            this.webexCommandWrapper = webexCommandWrapper;
            this.endpointMacroHelper = endpointMacroHelper;
            this.usageTracker = usageTracker;
        }

        public List<EndpointType> GetSupportedEndpointTypes()
        {
            return new List<EndpointType>() {
                EndpointType.RoomOs
            };
        }

        public bool PushMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default)
        {
            var macro = endpointMacro.GetMacro(appSettings.ApplianceIpAddress, endpoint.VideosystemMacros, false);
            // The macro text is built from the appliance IP address and the endpoint's macro
            // settings, then sent under the macro's name; the call's bool result is returned
            // unchanged.
            return webexCommandWrapper.webexCommands.PushMacroToEndpoint(macro, endpointMacro.MacroName, endpoint.WebexDeviceId, cancellationToken).GetAwaiter().GetResult();
        }

        public bool RemoveMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default)
        {
            var webexCommands = webexCommandWrapper.webexCommands;
            usageTracker.UpdateCounter("join.apicalls.webex.removemacrofromendpoint", 1);
            // The returned result reflects only the macro removal. Removing a UI extension that
            // fails is logged at debug level and does not change it.
            var result = webexCommands.RemoveMacroFromEndpoint(endpointMacro.MacroName, endpoint.WebexDeviceId, cancellationToken).GetAwaiter().GetResult();
            foreach (var name in endpointMacro.UiExtensions)
            {
                // The counter is increased once per extension request, whether or not that removal
                // succeeds.
                usageTracker.UpdateCounter("join.apicalls.webex.removeuiextensionfromendpoint", 1);
                if (!webexCommands.RemoveUiExtensionFromEndpoint(name, endpoint.WebexDeviceId, cancellationToken).GetAwaiter().GetResult())
                {
                    _logger.JalviviaDebug("Could not remove UI Extension " + name + " from device id " + endpoint.WebexDeviceId);
                }
            }
            return result;
        }

        public bool MacroChanged(IEndpointMacro endpointMacro, string currentMacro, EndpointHardware endpoint)
        {
            //if we dont have an existing macro, it's changed
            if (string.IsNullOrEmpty(currentMacro))
            {
                return true;
            }

            var macro = endpointMacro.GetMacro(appSettings.ApplianceIpAddress, endpoint.VideosystemMacros, false);

            // The helper reports whether the device already has the latest macro, taking into
            // account whether the macro needs the IP-address variable; the result is negated so
            // true means a push is needed.
            return !endpointMacroHelper.EndpointHasLastestMacro(macro, currentMacro, endpointMacro.NeedsIpAddressVariable);
        }

        public bool PushPhonebook(EndpointHardware endpoint, string phonebookUrl, CancellationToken cancellationToken = default)
        {
            return false;
        }

        public bool PushTlsVerify(EndpointHardware endpoint, bool on, CancellationToken cancellationToken = default)
        {
            var webexCommands = webexCommandWrapper.webexCommands;
            usageTracker.UpdateCounter("join.apicalls.webex.pushtlsverify", 1);
            // The same on flag and device id go straight to the Webex client, and its success
            // result is returned.
            return webexCommands.ChangeTlsVerify(on, endpoint.WebexDeviceId, cancellationToken).GetAwaiter().GetResult();
        }
    }
}
