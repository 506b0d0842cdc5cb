/*
 * Filters MVC controller discovery with two flags fixed at construction. The emulator and macro
 * meeting controllers are dropped when the emulator is disabled, and the unbooking controller when
 * unbooking is disabled. Every other type falls through to the default controller rules.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Controllers;
using DorviLia.JOIN.Webserver;

namespace DorviLia.JOIN.Webserver
{
    public class DisableControllersWithConfig: ControllerFeatureProvider
    {
        private readonly bool _isEwsEmulatorEnabled;
        private readonly bool _isRejectUnbookingEnabled;

        public DisableControllersWithConfig(bool isEwsEmulatorEnabled, bool isRejectUnbookingEnabled)
        {
            _isEwsEmulatorEnabled = isEwsEmulatorEnabled;
            _isRejectUnbookingEnabled = isRejectUnbookingEnabled;
        }

        protected override bool IsController(TypeInfo typeInfo)
        {
            // Disable EWS and MacroMeeting controllers when API/EWSEmulatorEnabled is false
            if (!_isEwsEmulatorEnabled)
            {
                // Matching is by simple type name, so a class with one of these names in any
                // namespace is excluded as well.
                if (typeInfo.Name == "EWSEmulatorController" || typeInfo.Name == "MacroMeetingsController")
                {
                    return false;
                }
            }

            // Disable UnbookingController when Unbooking is false
            if (!_isRejectUnbookingEnabled)
            {
                if (typeInfo.Name == "UnbookingController")
                {
                    return false;
                }
            }

            return base.IsController(typeInfo);
        }
    }
}
